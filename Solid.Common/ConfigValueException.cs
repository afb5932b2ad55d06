/*
 * Exception describing a setting that could not be read or converted, with the dotted key in Key
 * and the cause as inner.
 */
namespace Solid.Common;

[System.Serializable]
public class ConfigValueException : System.Exception
{
    public string Key { get; set; }

    public ConfigValueException() { }
    public ConfigValueException(string message, string key) : base(message) { Key = key; }
    public ConfigValueException(string message, string key, System.Exception inner) : base(message, inner) { Key = key; }
}
