/*
 * Exception that stores a lookup key as its base message and runs it through EPiUtil.Translate
 * every time Message is read.
 */
using System;

namespace ProcessMap.EPiServerCMS.Extensions.ProcessMapExtension
{
	public class EPiErrorException : Exception
	{
		public override string Message
		{
			get
			{
				return EPiUtil.Translate(base.Message);
			}
		}

		public EPiErrorException(string xmlErrorPath)
			: base(xmlErrorPath)
		{
		}

		public EPiErrorException(string xmlErrorPath, Exception innerException)
			: base(xmlErrorPath, innerException)
		{
		}
	}
}
