using AccelerationAbsorbers.Contracts;

namespace AccelerationAbsorbers;

/// <summary>
/// Cross-assembly G-force data provider implementing <see cref="IGForceDataProvider"/>.
/// </summary>
public sealed class GForceDataProvider : IGForceDataProvider
{
}
