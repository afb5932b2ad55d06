/*
 * Exception raised when a config source fails to read or parse; it carries the source's Uri in
 * Location alongside the inner error.
 */
namespace Solid.Common;

[System.Serializable]
public class ConfigLoadException : System.Exception
{
    public System.Uri? Location { get; set; }

    public ConfigLoadException() { }
    public ConfigLoadException(string message, System.Uri location) : base(message) { Location = location; }
    public ConfigLoadException(string message, System.Uri location, System.Exception inner) : base(message, inner) { Location = location; }
}
