using System.Reflection;
using HarmonyLib;
using KSA;

namespace AccelerationAbsorbers;

/// <summary>
/// Registers the absorber template elements on the <see cref="ContentTagTable.Overrides"/>
/// built by <c>KSA.GameContentTags.Build()</c>.
/// </summary>
[HarmonyPatch]
public static class ContentTagTablePatch
{
    /// <summary>
    /// Build is non-public and is looked up by name. GetType throws at class load if the type is
    /// absent.
    /// </summary>
    private static readonly MethodInfo s_buildMethod = typeof(ModLibrary).Assembly
        .GetType("KSA.GameContentTags", true)
        .GetMethod("Build", BindingFlags.Static | BindingFlags.NonPublic);

    [HarmonyTargetMethod]
    private static MethodBase? TargetMethod() => s_buildMethod;

    [HarmonyPostfix]
    private static void Postfix(ContentTagTable __result)
    {
        // The registration lands on the table that Build returned, after Build has filled it in.
        XmlRegistration.Apply(__result.Overrides);
    }
}
