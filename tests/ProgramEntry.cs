using System.Reflection;
using LansaVio.Agent;

namespace LansaVio.Tests;

/// <summary>The program's own entry with the console captured; callers sit in the "Console" collection.</summary>
internal static class ProgramEntry
{
    public static (int Code, string Output, string Error) Run(params string[] args)
    {
        // Main is looked up with both visibilities because it may not be public; it returns
        // Task<int>, awaited synchronously here.
        var main = typeof(Program).GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)!;
        TextWriter output = Console.Out, error = Console.Error;
        StringWriter capturedOutput = new(), capturedError = new();
        Console.SetOut(capturedOutput);
        Console.SetError(capturedError);
        try
        {
            return (((Task<int>)main.Invoke(null, [args])!).GetAwaiter().GetResult(), capturedOutput.ToString(), capturedError.ToString().Trim());
        }
        finally
        {
            // Console writers are process-wide, so they are always restored, even when Main
            // throws, before the next test in the collection runs.
            Console.SetOut(output);
            Console.SetError(error);
        }
    }
}
