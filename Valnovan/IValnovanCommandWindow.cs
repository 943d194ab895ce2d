/*
 * Declares the console-style exchange a caller must supply: collecting authentication parameters,
 * writing lines and reading lines.
 */
using System.Collections.Generic;

namespace Valnovan
{
    public interface IValnovanCommandWindow
    {
        Dictionary<string, string> GetAuthParameters(List<object> devices, bool autoPush);

        void WriteLine(string text);

        string ReadLine();
    }
}
