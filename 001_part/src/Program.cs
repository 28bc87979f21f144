/*
 * The entry point hands the arguments to ConnectionCommands.RunAsync and returns its result as the
 * exit code. A recursive printer for JSON elements with control-character sanitizing is also
 * defined here.
 */
using System.Text.Json;

internal class Program {
    private static Task<int> Main(string[] args) => ConnectionCommands.RunAsync(args);

    /// <summary>
    /// Nested objects and arrays print a header line and then recurse two spaces deeper. For
    /// example, {"a":[1]} prints "a:", then "  ---", then "    1".
    /// </summary>
    internal static void PrintElement(JsonElement value, string indent) {
        if (value.ValueKind == JsonValueKind.Object) {
            foreach (var property in value.EnumerateObject()) {
                if (property.Value.ValueKind is JsonValueKind.Object or JsonValueKind.Array) { Console.WriteLine(indent + property.Name + ":"); PrintElement(property.Value, indent + "  "); }
                else Console.WriteLine(indent + property.Name + ": " + Sanitize(property.Value.ToString()));
            }
        } else if (value.ValueKind == JsonValueKind.Array) {
            foreach (var item in value.EnumerateArray()) { Console.WriteLine(indent + "---"); PrintElement(item, indent + "  "); }
        } else Console.WriteLine(indent + Sanitize(value.ToString()));
    }
    internal static string Sanitize(string value) => new(value.Select(character => char.IsControl(character) ? ' ' : character).ToArray());
}
