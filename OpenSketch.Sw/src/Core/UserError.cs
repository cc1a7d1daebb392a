using System;
using System.Collections.Generic;

namespace OpenSketch.Sw.Core
{
    // A failure the model caused: wrong selection, overlapping circles, a value out of range.
    // Raised with words an owner can act on; anything else is a bug and keeps its stack trace.
    public sealed class UserError : Exception
    {
        // Returned to the server as the command's result.
        public Dictionary<string, object> Detail;
        public UserError(string message, Dictionary<string, object> detail = null) : base(message) { Detail = detail; }
    }
}
