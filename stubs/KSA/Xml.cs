// Stand-in for the game: its XML serializer overrides and content tags.
using System.Runtime.CompilerServices;
using System.Xml.Serialization;

namespace KSA;

/// <summary>The game's library of loaded mods.</summary>
public static class ModLibrary;

public static class XmlHelper
{
    public static XmlAttributeOverrides AttributeOverrides { get; } = new();

    /// <summary>Returns the cached <see cref="AttributeOverrides"/> that every serializer shares.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static XmlAttributeOverrides BuildAttributeOverrides() => AttributeOverrides;

    /// <summary>Writes a value as XML with the shared overrides.</summary>
    public static string Write<T>(T value)
    {
        var writer = new StringWriter();
        new XmlSerializer(typeof(T), BuildAttributeOverrides()).Serialize(writer, value);
        return writer.ToString();
    }
}

public sealed class ContentTagTable
{
    public XmlAttributeOverrides Overrides { get; } = new();
}

/// <summary>The XML elements that game content files may hold.</summary>
internal static class GameContentTags
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static ContentTagTable Build()
    {
        var table = new ContentTagTable();
        table.Overrides.Add(typeof(PartTemplate), "Components", new XmlAttributes
        {
            XmlArray = new XmlArrayAttribute("Components"),
            XmlArrayItems = { new XmlArrayItemAttribute("Battery", typeof(Battery.Template)) },
        });
        return table;
    }
}
