/*
 * Exception that carries a Name alongside the message and optional inner exception; Name is empty
 * when built with the parameterless constructor.
 */
using System;

namespace Solid.Common
{
    [Serializable]
    public class MissingEnvironmentVariableException : Exception
    {
        public string Name { get; set; } = string.Empty;

        public MissingEnvironmentVariableException() { }

        public MissingEnvironmentVariableException(string message, string name) : base(message)
        {
            Name = name;
        }

        public MissingEnvironmentVariableException(string message, string name, Exception inner) : base(message, inner)
        {
            Name = name;
        }
    }
}
