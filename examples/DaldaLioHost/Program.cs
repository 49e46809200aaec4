// The host's part: reads one command a line from standard input, "Name|arg|arg...", calls the
// DaldaLioHandler function of that name whose parameter count matches, and prints "Name => result".
// Trailing optional parameters may be left out: they take their default values.
using System.Reflection;
using DaldaLio;

DaldaLioHandler handler = new DaldaLioHandler();
string line;
while ((line = Console.ReadLine()) != null)
{
    if (line.Trim() == "" || line.StartsWith("#"))
        continue;
    string[] parts = line.Split('|');
    string[] arguments = parts.Skip(1).ToArray();
    MethodInfo method = typeof(DaldaLioHandler).GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static)
        .Where(m => m.Name == parts[0] && m.GetParameters().Length >= arguments.Length && m.GetParameters().Count(p => !p.IsOptional) <= arguments.Length)
        .OrderBy(m => m.GetParameters().Length).FirstOrDefault();
    if (method == null)
    {
        Console.WriteLine(parts[0] + " => no such function with " + arguments.Length + " arguments");
        continue;
    }
    ParameterInfo[] parameters = method.GetParameters();
    object[] values = parameters.Select(p => p.IsOptional ? p.DefaultValue : null).ToArray();
    for (int i = 0; i < arguments.Length; i++)
    {
        Type type = parameters[i].ParameterType.IsByRef ? parameters[i].ParameterType.GetElementType() : parameters[i].ParameterType;
        values[i] = type == typeof(byte[]) ? File.ReadAllBytes(arguments[i]) : Convert.ChangeType(arguments[i], type);
    }
    object result = method.Invoke(method.IsStatic ? null : handler, values);
    Console.WriteLine(parts[0] + " => " + (result is byte[] bytes ? bytes.Length + " bytes" : result));
    for (int i = 0; i < arguments.Length; i++)
        if (parameters[i].ParameterType.IsByRef)
            Console.WriteLine("  " + parameters[i].Name + " = " + values[i]);
    if (result == null || "!!ERROR!!".Equals(result) || false.Equals(result) || (-1).Equals(result))
        Console.WriteLine("  " + handler.GetLastError().Replace("\r\n", " | "));
}
