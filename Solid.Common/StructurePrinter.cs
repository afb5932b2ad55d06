/*
 * Writes an object's type name and then each public field as name: value to Trace, indented one
 * level, with char arrays turned into text by ToNoNullString. An optional innerPrint callback runs
 * before the indent is undone, so anything it traces appears nested under the fields.
 */
using Solid.Common.Extensions;
using System.Diagnostics;

namespace Solid.Common
{
    public class StructurePrinter
    {
        public delegate void innerPrint();

        public static void Print<T>(T structure)
        {
            Print(structure, null);
        }

        public static void Print<T>(T structure, innerPrint ip)
        {
            Trace.WriteLine(structure.GetType().Name);
            Trace.Indent();

            var fields = structure.GetType().GetFields();

            foreach (var field in fields)
            {
                var value = field.GetValue(structure);

                if (field.FieldType == typeof(char[]))
                {
                    Trace.WriteLine(field.Name + ": " + ((char[])value).ToNoNullString());
                }
                else
                {
                    Trace.WriteLine(field.Name + ": " + ((value != null) ? value.ToString() : null));
                }
            }

            if (ip != null)
            {
                ip();
            }

            Trace.Unindent();
        }
    }
}
