// Stand-in for BepInEx's ConfigDescription: an entry's description text and its acceptable values.
namespace BepInEx.Configuration;

public class ConfigDescription
{
    // tags are accepted for the callers' signature and dropped: they only feed BepInEx's configuration UIs.
    public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
    {
        Description = description ?? "";
        AcceptableValues = acceptableValues;
    }

    public string Description { get; }
    public AcceptableValueBase AcceptableValues { get; }
}
