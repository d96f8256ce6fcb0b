using System.Xml.Serialization;
using HarmonyLib;
using KSA;

namespace AccelerationAbsorbers;

/// <summary>
/// <see cref="XmlHelper.BuildAttributeOverrides"/> returns the cached <see cref="XmlHelper.AttributeOverrides"/>,
/// so appending here with dedupe is enough to register the absorber template element across the shared XML serializers.
/// </summary>
[HarmonyPatch]
public static class XmlRegistration
{
    /// <summary>
    /// Every call returns the same cached overrides, so Apply runs repeatedly on one object. The
    /// dedupe checks keep this idempotent.
    /// </summary>
    [HarmonyPatch(typeof(XmlHelper), nameof(XmlHelper.BuildAttributeOverrides))]
    [HarmonyPostfix]
    public static void BuildAttributeOverridesPostfix(XmlAttributeOverrides __result) => Apply(__result);

    /// <summary>
    /// Best-effort retrofit of <see cref="XmlHelper.AttributeOverrides"/> for any <c>XmlSerializer</c>
    /// constructed after this call. <c>XmlSerializer</c> caches mapping at construction and ignores later
    /// changes to the resolved <see cref="XmlAttributeOverrides"/>, so this only helps serializers constructed
    /// later in the session.
    /// </summary>
    public static void ApplyToStaticOverrides() => Apply(XmlHelper.AttributeOverrides);

    /// <summary>Adds the Template and SaveData overrides to <paramref name="overrides"/>, deduping against existing entries.</summary>
    public static void Apply(XmlAttributeOverrides overrides)
    {
        ApplyTemplate(overrides);
        ApplySaveData(overrides);
    }

    /// <summary>
    /// Adds <see cref="AccelerationAbsorber.Template"/> to <c>PartTemplate.Components</c>.
    /// </summary>
    private static void ApplyTemplate(XmlAttributeOverrides overrides)
    {
        // The indexer yields null when the member has no override yet.
        XmlAttributes attributes = overrides[typeof(PartTemplate), "Components"];
        if (attributes == null)
        {
            // An override replaces the member's own attributes, so the array name is set
            // explicitly here.
            attributes = new XmlAttributes
            {
                XmlArray = new XmlArrayAttribute("Components"),
            };
            overrides.Add(typeof(PartTemplate), "Components", attributes);
        }

        // This early return keeps repeated Apply calls from adding a second item for the template
        // type.
        foreach (XmlArrayItemAttribute existing in attributes.XmlArrayItems)
        {
            if (existing.Type == typeof(AccelerationAbsorber.Template))
            {
                return;
            }
        }

        // "AccelerationAbsorber" is the element name the template is read under inside Components.
        attributes.XmlArrayItems.Add(
            new XmlArrayItemAttribute(
                "AccelerationAbsorber",
                typeof(AccelerationAbsorber.Template)));
    }

    /// <summary>Adds the absorber save payload to <c>PartInstance.Components</c>, deduping against existing overrides.</summary>
    private static void ApplySaveData(XmlAttributeOverrides overrides)
    {
        XmlAttributes attributes = overrides[typeof(PartInstance), "Components"];
        if (attributes == null)
        {
            // No XmlArray is set here, so the save components are plain repeated elements.
            attributes = new XmlAttributes();
            overrides.Add(typeof(PartInstance), "Components", attributes);
        }

        // Same dedupe as the template path, keyed on the SaveData type.
        foreach (XmlElementAttribute existing in attributes.XmlElements)
        {
            if (existing.Type == typeof(AccelerationAbsorber.SaveData))
            {
                return;
            }
        }

        attributes.XmlElements.Add(
            new XmlElementAttribute("AccelerationAbsorberData", typeof(AccelerationAbsorber.SaveData)));
    }
}
