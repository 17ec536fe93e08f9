using System.Data;

namespace WebDedip_vASP{
	/// <summary>
	/// Summary description for ProcFilesAndOutput.
	/// </summary>
	public class ProcFilesAndOutput : ReturnResult{
		public string Output;
		public string Errors;
		public DataTable ProcFiles;

		public ProcFilesAndOutput(){
		}
	}
}
