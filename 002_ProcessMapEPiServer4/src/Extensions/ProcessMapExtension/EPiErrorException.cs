/*
 * An exception whose stored message is a language key. Message translates it through
 * EPiUtil.Translate on each read.
 */
using System;
using ProcessMap.EPiServerX.Common.Extensions.ProcessMapExtension;

namespace ProcessMap.EPiServer4.Extensions.ProcessMapExtension
{
    public class EPiErrorException:Exception
    {
        public EPiErrorException(String xmlErrorPath):
            base(xmlErrorPath)
        {
        }

        public EPiErrorException(String xmlErrorPath, Exception innerException):
            base(xmlErrorPath, innerException)
        {
        }

        public override String Message
        {
            get { return EPiUtil.Translate(base.Message); }
        }
    }
}
