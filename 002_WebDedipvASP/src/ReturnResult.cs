/*
 * Defines the base type for agent call results and the subtype that carries a failure's UTC time
 * and exception.
 */
using System;

namespace WebDedip_vASP{
	/// <summary>
	/// Summary description for ReturnResult.
	/// </summary>
	public class ReturnResult{
		public ReturnResult(){		}
	}

	public class ExceptionInfo : ReturnResult{
		public DateTime UtcDateTime;
		public Exception Error;

		public ExceptionInfo(DateTime dateTime, Exception e){
			UtcDateTime = dateTime;
			Error = e;
		}
	}
}
