/*
 * An exception that stores the error path given to its constructors and passes it through
 * EPiUtil.Translate whenever Message is read.
 */
using System;

using ProcessMap.EPiServer7.Common.Plugins.ProcessMap;

namespace ProcessMap.EPiServer7.Plugins.ProcessMap
{
    public class EPiErrorException : Exception
    {

        public override string Message
        {
            get
            {
                // Translation runs on each read rather than once at construction, so base.Message
                // still holds the raw path.
                return EPiUtil.Translate(base.Message);
            }
        }

        public EPiErrorException(string xmlErrorPath) : base(xmlErrorPath)
        {

        }


        public EPiErrorException(string xmlErrorPath, Exception innerException) : base(xmlErrorPath, innerException)
        {

        }

    }
}
