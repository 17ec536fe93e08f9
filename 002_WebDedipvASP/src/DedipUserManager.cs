namespace WebDedip_vASP {
	using System;
	using System.Configuration;
	using System.Collections.Specialized;
	using System.Data;
	using System.Data.SqlClient;
	using System.Security.Principal;
	using System.Security.Cryptography;
	
	/// <summary>
	///	Manages user instances, where only one instance per user can exist.
	/// </summary>
	public sealed class DedipUserManager {

		/// <summary>
		/// Building this instance runs the constructor that assigns loggedInUsers, which the static
		/// methods rely on.
		/// </summary>
		private static readonly DedipUserManager instance = new DedipUserManager();
	
		/// <summary>
		/// A collection of logged in users.
		/// </summary>
		private static HybridDictionary loggedInUsers;
		
		/// <summary>
		/// Private constructor to prevent outsiders from creating own instance of class.
		/// </summary>
		private DedipUserManager(){
			loggedInUsers = new HybridDictionary();
		}

		/// <summary>
		/// Gets an instance of this DedipUserManager
		/// </summary>
		public static DedipUserManager GetInstance(){
			return instance;
		}

		/// <summary>
		///	Checks whether the user ownerId exists in the collection of User objects.
		/// </summary>
		/// <param name="ownerId">The user's Id.</param>
		/// <returns>True if the user ownerId exists.</returns>
		public static bool IsUserLoggedIn(int ownerId) {
			return loggedInUsers.Contains( ownerId );
		}

		public static void LogoutUser( int userId ) {
			
			using( SqlConnection conn = new SqlConnection( ConfigurationSettings.AppSettings[ "DedipDbCon" ] ) ) {
				using( SqlCommand cmd = new SqlCommand( "LogOutUser", conn ) ) {
					cmd.CommandType = CommandType.StoredProcedure;
			
					cmd.Parameters.Add( "@userId", SqlDbType.Int ).Value = userId;
					cmd.Parameters.Add( "@logoutTime", SqlDbType.DateTime ).Value = DateTime.Now;
					
					conn.Open();

					cmd.ExecuteNonQuery();
				}
			}
			
			// The database is updated first, so if LogOutUser throws, the user stays in the
			// collection.
			lock( loggedInUsers )
				loggedInUsers.Remove( userId );
			
		}
		
		public static void LogoutAllUsers() {

			using( SqlConnection conn = new SqlConnection( ConfigurationSettings.AppSettings[ "DedipDbCon" ] ) ) {
				using( SqlCommand cmd = new SqlCommand("LogoutAllUsers", conn ) ) {
					cmd.CommandType = CommandType.StoredProcedure;
					
					cmd.Parameters.Add( "@logoutTime", SqlDbType.DateTime ).Value = DateTime.Now;
					
					conn.Open();
					
					cmd.ExecuteNonQuery();
				}
			}

			lock( loggedInUsers )
				loggedInUsers.Clear();
		}

		/// <summary>
		/// Returns the id from AuthUser. Neither -1 nor -2 is recorded as logged in; any other
		/// value is.
		/// </summary>
		public static int AuthorizeUser( string username, string password, string hostAddress ) {

			int userId = -1;
			
			using( SqlConnection conn = new SqlConnection( ConfigurationSettings.AppSettings[ "DedipDbCon" ] ) ) {
				using( SqlCommand cmd = new SqlCommand( "AuthUser", conn ) ) {
					cmd.CommandType = CommandType.StoredProcedure;
					
					// Size sets each parameter's length. The 15 for the address fits a dotted IPv4
					// string such as 255.255.255.255.
					cmd.Parameters.Add( "@userName", SqlDbType.NVarChar, 8 ).Value = username;
					cmd.Parameters.Add( "@pwd", SqlDbType.NVarChar, 10 ).Value = password;
					cmd.Parameters.Add( "@loginTime", SqlDbType.DateTime ).Value = DateTime.Now;
					cmd.Parameters.Add( "@ipAddress", SqlDbType.NVarChar, 15 ).Value = hostAddress;
					cmd.Parameters.Add( "@userId", SqlDbType.Int ).Direction = ParameterDirection.Output;
					
					conn.Open();
					
					cmd.ExecuteNonQuery();
					
					userId = ( int ) cmd.Parameters[ "@userId" ].Value;
				}
			}
			
			if( userId != -1 && userId != -2 )
				lock( loggedInUsers )
					loggedInUsers[ userId ] = null;

			return userId;
		}

		public static void CreateUserAccount() {
		}

		public static void DeleteUserAccount() {
			
		}
		
		public static void UpdateUserAccount() {
		}
	}
}
