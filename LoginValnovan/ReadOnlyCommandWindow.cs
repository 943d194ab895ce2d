using System;
using System.Text;
using System.IO;

namespace Valnovan
{
    public class ReadOnlyCommandWindow : CommandWindow
    {
        /// <summary>
        /// The reader replays the option string given on the command line as if it had been typed.
        /// </summary>
        private readonly StreamReader _AuthOptionReader;

        public ReadOnlyCommandWindow(string authOption)
        {
            _AuthOptionReader = CreateAuthOptionReader(authOption);
        }

        static StreamReader CreateAuthOptionReader(string authOption)
        {
            return new StreamReader(new MemoryStream(Encoding.UTF8.GetBytes(authOption)));
        }

        /// <summary>
        /// Once the option string has been read, further reads return null, so an invalid option
        /// cannot be retried here.
        /// </summary>
        public override string ReadLine()
        {
            return _AuthOptionReader.ReadLine();
        }

        protected override void EchoOption(string value)
        {
            if (!string.IsNullOrEmpty(value))
            {
                var response = " " + value + " (Passed by client)";
                WriteLine(response);
            }
        }

        protected override bool IsSupportedFactor(string factor)
        {
            if (string.Equals("sms", factor, StringComparison.OrdinalIgnoreCase))
            {
                // SMS not supported in non-interactive mode
                return false;
            }
            return base.IsSupportedFactor(factor);
        }

        protected override bool ShouldDisplayOptions(int numberOfOptions)
        {
            // The option is read once to decide whether to show the menu, then rewound so the
            // later read sees the same text.
            var response = ReadAndResetReader();
            if (response != null && response.Length > numberOfOptions.ToString().Length)
            {
                // Passcode will not display all of the immediate options
                return false;
            }
            return true;
        }

        // We need to test the input but then reset the stream reader to the start so that ReadLine() can read it again
        private string ReadAndResetReader()
        {
            var line = ReadLine();
            // Reset Stream to the start
            _AuthOptionReader.BaseStream.Position = 0;
            _AuthOptionReader.DiscardBufferedData();

            return line;
        }
    }
}
