using System;

namespace TorteVan.SqlData.Common
{
    /// <summary>
    /// An error whose message is meant to be shown to the caller as it is.
    /// </summary>
    public class UiFriendlyException : Exception
    {
        public UiFriendlyException(string message) : base(message)
        {
        }
    }
}
