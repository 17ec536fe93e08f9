/*
 * Holds one web service proxy per Dedip agent, loaded once from the GetDedipAgents stored
 * procedure, and lets pages look agents up by id. The single instance is created by the static
 * field initializer the first time any static member is touched, and its constructor fills the
 * shared agentWebServices dictionary that every static method reads. DedipAgentWebServiceProxy
 * adds the agent's id, name and data folder to the web service proxy and sets its URL and timeout
 * from the agent row and configuration. It also keeps its latest request so that a call in flight
 * can be aborted.
 */
using System;
using System.Collections.Specialized;
using System.Data;
using System.Data.SqlClient;
using System.Configuration;
using System.Net;

using WebDedip_vASP.DedipAgentWebService;

namespace WebDedip_vASP
{
	/// <summary>
	/// Singleton Class.
	/// </summary>
	public sealed class DedipAgentWebServiceManager
	{
		// Initialized on demand
		private static readonly DedipAgentWebServiceManager	instance = new DedipAgentWebServiceManager();
		/// <summary>
		/// Maps agent id to its proxy; filled only once, in the constructor, so later changes to
		/// the agent table are not seen.
		/// </summary>
		private static HybridDictionary 					agentWebServices;

		// Explicit static constructor to tell C# compiler
		// not to mark type as beforefieldinit
		static DedipAgentWebServiceManager(){}
		public static DedipAgentWebServiceManager GetInstance() { return instance; }

		private DedipAgentWebServiceManager()
		{
			agentWebServices = new HybridDictionary();

			using( SqlConnection dbCon = new SqlConnection( ConfigurationSettings.AppSettings[ "DedipDbCon" ] ) )
			using( SqlCommand cmd = new SqlCommand( "GetDedipAgents", dbCon ) )
			{
				cmd.CommandType = CommandType.StoredProcedure;
				dbCon.Open();

				SqlDataReader rdr = cmd.ExecuteReader( CommandBehavior.CloseConnection | CommandBehavior.SingleResult );
				// Reader columns are id, name, URL and data folder. A repeated id makes Add throw,
				// which fails the type's initialization.
				while( rdr.Read() )
					// Create KeyValue pair, Key = agent Id, Value = DedipAgentWebServiceProxy object
					agentWebServices.Add( rdr.GetInt32( 0 ), new DedipAgentWebServiceProxy( rdr.GetInt32( 0 ), rdr.GetString( 1 ), rdr.GetString( 2 ), rdr.GetString( 3 ) ) );

				rdr.Close();
			}
		}

		/// <summary>
		/// Returns null for an unknown id, so callers must check the result before calling the
		/// agent.
		/// </summary>
		public static DedipAgentWebServiceProxy GetDedipAgentWebService( int agentId ) 
		{ 
			if( agentWebServices.Contains( agentId ) )
				return (DedipAgentWebServiceProxy)agentWebServices[ agentId ];
			else
				return null;
		}

		public static string[,] GetDedipAgentIdsAndNames() 
		{
			int i = 0;
			// The result has one row per agent, with the id in column 0 and the name in column 1.
			// Rows follow the dictionary's enumeration order, which need not match the load order.
			string[,] agentIdsAndNames = new string[ agentWebServices.Count, 2 ];
			foreach( System.Collections.DictionaryEntry agent in agentWebServices )
			{
				agentIdsAndNames[ i, 0 ] = agent.Key.ToString();
				agentIdsAndNames[ i++, 1 ] = ((DedipAgentWebServiceProxy)agent.Value).AgentName;
			}
			return agentIdsAndNames;
		}
        
		public static bool IsAgentOnline( int agentId ) 
		{
            // Reports every id as online, whether known or not.
            return true;
		}

		public static void AbortAllAsyncWebServiceRequests() 
		{

		}

		public static void AbortAllAsyncWebServiceRequests( int agentId ) 
		{

		}

		public static void AddDedipAgent() 
		{
			
		}

		public static void RemoveDedipAgent() 
		{
			
		}

		public static void UpdateDedipAgent() 
		{
			
		}
	}

	// Extend Web Service proxy with agent's id and name
	public class DedipAgentWebServiceProxy : WebDedip_vASP.DedipAgentWebService.DedipAgentWebService
	{
		private int agentId;
		private string agentName;
		private System.Net.WebRequest webRequest;

		private string dataFolder;

		public int AgentId { get { return agentId; } }
		public string AgentName { get { return agentName; } }
		// Where the agent keeps this server's apps
		public string DataFolder { get { return dataFolder; } }

		public DedipAgentWebServiceProxy( int agentId, string agentName, string url, string dataFolder )
		{
			this.agentId = agentId;
			this.agentName = agentName;
			this.dataFolder = dataFolder;
			base.Url = url;
			// agentCallTimeOut is read as milliseconds, the unit of the proxy's Timeout.
			base.Timeout = Convert.ToInt32( ConfigurationSettings.AppSettings[ "agentCallTimeOut" ] );
		}

		// Keeps the request of the call in flight, for AbortWebRequest
		protected override System.Net.WebRequest GetWebRequest( Uri uri )
		{
			// Each call replaces the stored request, so AbortWebRequest reaches only the most
			// recent one.
			webRequest = base.GetWebRequest( uri );
			return webRequest;
		}

		public void AbortWebRequest()
		{
			if( webRequest != null )
				webRequest.Abort();
		}
	}
}
