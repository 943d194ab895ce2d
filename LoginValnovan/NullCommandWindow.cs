using System;
using System.Collections.Generic;
using System.Linq;

namespace Valnovan
{
    public class NullCommandWindow : ReadOnlyCommandWindow
    {
        /// <summary>
        /// Only phone, push and auto are allowed because passcode-style factors need input that
        /// this window has nowhere to prompt for.
        /// </summary>
        private List<string> SupportedFactors = new List<string> { "phone", "push", "auto" };

        public NullCommandWindow(string authOption) : base(authOption) {}

        public override void WriteLine(string text) { } // nullop
        public override void WriteLine() { } // nullop
        public override void Write(string text) { } // nullop

        protected override bool IsSupportedFactor(string factor)
        {
            return SupportedFactors.Any(s => string.Equals(s, factor, StringComparison.OrdinalIgnoreCase));
        }

        protected override bool ShouldDisplayOptions(int numberOfOptions)
        {
            return false; // Don't need to show the user info since there's nowhere to display it anyways
        }
    }
}
