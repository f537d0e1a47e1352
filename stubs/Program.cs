// Stand-in for the host (the editor's build pipeline): starts the build program with the input file,
// sets the build up and prints the recorded graph and the outputs as JSON.
using System;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using Bee.Core;

public static class Program
{
    public static void Main(string[] args)
    {
        Backend.Current = new Backend();
        var outputs = new MacStandalonePlayerBuildProgram(args).SetupPlayerBuild().Select(p => p.ToString()).ToArray();
        var options = new JsonSerializerOptions {WriteIndented = true, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping};
        Console.WriteLine(JsonSerializer.Serialize(new {Backend.Current.Actions, Backend.Current.HashScannedExtensions, Outputs = outputs}, options));
    }
}
