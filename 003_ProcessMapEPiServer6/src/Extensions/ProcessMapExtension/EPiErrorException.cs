/*
 * Exception that stores an XML error path as its base message and returns that path translated
 * through EPiUtil.Translate whenever Message is read.
 */
using System;

namespace ProcessMap.EPiServer6.Extensions.ProcessMapExtension
{
    public class EPiErrorException : Exception
    {
        public override string Message
        {
            // Translation runs on every read, and the result is not cached.
            get { return EPiUtil.Translate(base.Message); }
        }

        public EPiErrorException(string xmlErrorPath) : base(xmlErrorPath)
        {
        }

        public EPiErrorException(string xmlErrorPath, Exception innerException) : base(xmlErrorPath, innerException)
        {
        }
    }
}
