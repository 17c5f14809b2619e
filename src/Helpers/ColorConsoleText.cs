using System;

namespace Solritro.Updater.Helpers
{
    /// <summary>
    /// Writes text with inline colour markup. {=Red} sets a ConsoleColor by its exact enum name and
    /// {/} resets it. Unknown names print as text, e.g. "=Foo".
    /// </summary>
    public static class ColorConsoleText
    {
        public static void Write(string msg)
        {
            ConsoleColor col;
            foreach (string s in msg.Split('{', '}'))
            {
                if (s.StartsWith("/")) // End with color notation
                    Console.ResetColor();
                else if (s.StartsWith("=") && Enum.TryParse(s.Substring(1), out col)) // Color notation found
                    Console.ForegroundColor = col;
                else // No color! write same as Write method (could just call Write with added validation for color codes)
                    Console.Write(s);
            }
        }      
    }
}
