/*
 * Builds a fixed catalogue of the settings a MongoDB connection accepts, stored as one flat array
 * of strings. Each setting takes a run of consecutive values: a name, a display label, a value
 * type, a default, allowed choices, a description, several flag and marker columns, and a
 * condition tied to another setting. The class keeps no state of its own, so the single method can
 * be called at any time and in any order. Readers of the result recover each setting by walking
 * the array in fixed strides rather than through typed objects.
 */
using System;
using System.Data.SqlTypes;
using System.Linq;

namespace App.Serialization
{
	/// <summary>
	/// Declares no fields, so the catalogue does not depend on instance state or constructor input.
	/// Being sealed, no subclass can change what the method returns.
	/// </summary>
	sealed class MongoDbPropertyCatalog : ConnectionMetadataBase
	{
	    /// <summary>
	    /// The array initializer runs inside the method, so each call allocates a fresh array. A
	    /// caller may sort or overwrite entries without affecting later calls, but repeated calls
	    /// also repeat the allocation. Any consumer must read the result in groups of fifteen
	    /// values per setting. A row added with fourteen or sixteen values would shift every later
	    /// setting's columns, and a reader slicing by fifteen would then mislabel fields without
	    /// any error being raised.
	    /// </summary>
	    public string[] GetPropertyDefinitions()
	    {
		    string[] ret =
		    {
							"AuthDatabase", "Auth Database", "string", "", "", @"The name of the MongoDB database for authentication.", "false", "Authentication", "true", "", "5", "1", "", "", "",
							"AuthMechanism", "Auth Mechanism", "string", "NONE", @"MONGODB-CR,SCRAM-SHA-1,SCRAM-SHA-256,PLAIN,GSSAPI,NONE", @"The authentication mechanism that MongoDB will use to authenticate the connection.", "false", "Authentication", "true", "", "", "", "", "", "",
							"AutoCache", "Auto Cache", "bool", "false", "", @"Automatically caches the results of SELECT queries into a cache database specified by either CacheLocation or both of CacheConnection and CacheProvider .", "false", "Caching", "true", "", "", "", "", "", "",
							"CacheConnection", "Cache Connection", "string", "", "", @"The connection string for the cache database. This property is always used in conjunction with CacheProvider . Setting both properties will override the value set for CacheLocation for caching data.", "false", "Caching", "true", "", "", "", "", "", "",
							"CacheLocation", "Cache Location", "string", "%APPDATA%\\EvdeFen\\MongoDB Data Provider", "", @"Specifies the path to the cache when caching to a file.", "false", "Caching", "true", "", "", "", "", "", "FOLDERSELECTOR",
							"CacheMetadata", "Cache Metadata", "bool", "false", "", @"This property determines whether or not to cache the table metadata to a file store.", "false", "Caching", "true", "", "", "", "", "", "",
							"CacheProvider", "Cache Provider", "string", "", "", @"The name of the provider to be used to cache data.", "false", "Caching", "true", "", "", "", "", "", "",
							"CacheTolerance", "Cache Tolerance", "int", "600", "", @"The tolerance for stale data in the cache specified in seconds when using AutoCache .", "false", "Caching", "true", "", "", "", "", "", "",
							"ConnectionLifeTime", "Connection Life Time", "int", "0", "", @"The maximum lifetime of a connection in seconds. Once the time has elapsed, the connection object is disposed.", "false", "", "true", "", "", "", "UseConnectionPooling=true", "", "",
							"Database", "Database", "string", "", "", @"The name of the MongoDB database.", "true", "Database", "true", "", "5", "1", "", "", "",
							"FirewallPassword", "Firewall Password", "string", "", "", @"A password used to authenticate to a proxy-based firewall.", "false", "Firewall", "true", "PASSWORD", "4", "", "FirewallServer=NotEmpty", "", "",
							"FirewallPort", "Firewall Port", "int", "0", "", @"The TCP port for a proxy-based firewall.", "false", "Firewall", "true", "", "5", "", "FirewallServer=NotEmpty", "", "",
							"FirewallServer", "Firewall Server", "string", "", "", @"The name or IP address of a proxy-based firewall.", "false", "Firewall", "true", "", "2", "", "FirewallType=TUNNEL,SOCKS4,SOCKS5", "", "",
							"FirewallType", "Firewall Type", "string", "NONE", "NONE,TUNNEL,SOCKS4,SOCKS5", @"The protocol used by a proxy-based firewall.", "false", "Firewall", "true", "", "1", "", "", "", "",
							"FirewallUser", "Firewall User", "string", "", "", @"The user name to use to authenticate with a proxy-based firewall.", "false", "Firewall", "true", "", "3", "", "FirewallServer=NotEmpty", "", "",
							"FlattenArrays", "Flatten Arrays", "string", "", "", @"By default, nested arrays are returned as strings of JSON. The FlattenArrays property can be used to flatten the elements of nested arrays into columns of their own. Set FlattenArrays to the number of elements you want to return from nested arrays.", "false", "", "true", "", "", "", "", "", "",
							"FlattenObjects", "Flatten Objects", "bool", "true", "", @"Set FlattenObjects to true to flatten object properties into columns of their own. Otherwise, objects nested in arrays are returned as strings of JSON.", "false", "", "true", "", "", "", "", "", "",
							"GenerateSchemaFiles", "Generate Schema Files", "string", "Never", "Never,OnUse,OnStart,OnCreate", @"Indicates the user preference as to when schemas should be generated and saved.", "false", "", "true", "", "", "", "", "", "",
							"KerberosKDC", "Kerberos KDC", "string", "", "", @"The Kerberos Key Distribution Center (KDC) service used to authenticate the user.", "false", "Kerberos", "true", "", "", "", "", "", "",
							"KerberosKeytabFile", "Kerberos Keytab File", "string", "", "", @"The Keytab file containing your pairs of Kerberos principals and encrypted keys.", "false", "Kerberos", "true", "", "", "", "", "", "",
							"KerberosRealm", "Kerberos Realm", "string", "", "", @"The Kerberos Realm used to authenticate the user with.", "false", "Kerberos", "true", "", "", "", "", "", "",
							"KerberosServiceKDC", "Kerberos Service KDC", "string", "", "", @"The Kerberos KDC of the service.", "false", "Kerberos", "true", "", "", "", "", "", "",
							"KerberosServiceRealm", "Kerberos Service Realm", "string", "", "", @"The Kerberos realm of the service.", "false", "Kerberos", "true", "", "", "", "", "", "",
							"KerberosSPN", "Kerberos SPN", "string", "", "", @"The service principal name (SPN) for the Kerberos Domain Controller.", "false", "Kerberos", "true", "", "", "", "", "", "",
							"KerberosTicketCache", "Kerberos Ticket Cache", "string", "", "", @"The full file path to an MIT Kerberos credential cache file.", "false", "Kerberos", "true", "", "", "", "", "", "",
							"Location", "Location", "string", "%APPDATA%\\EvdeFen\\MongoDB Data Provider\\Schema", "", @"A path to the directory that contains the schema files defining tables, views, and stored procedures.", "false", "Schema", "true", "", "", "", "", "", "DEFAULT FOLDERSELECTOR",
							"Logfile", "Logfile", "string", "", "", @"A filepath which designates the name and location of the log file.", "false", "Logging", "true", "", "", "", "", "", "FILESELECTOR",
							"LogModules", "Log Modules", "string", "", "", @"Core modules to be included in the log file.", "false", "Logging", "true", "", "", "", "", "", "",
							"MaxLogFileCount", "Max Log File Count", "int", "-1", "", @"A string specifying the maximum file count of log files. When the limit is hit, a new log is created in the same folder with the date and time appended to the end and the oldest log file will be deleted.", "false", "Logging", "true", "", "", "", "Logfile=NotEmpty", "", "",
							"MaxLogFileSize", "Max Log File Size", "string", "100MB", "", @"A string specifying the maximum size in bytes for a log file (for example, 10 MB). When the limit is hit, a new log is created in the same folder with the date and time appended to the end.", "false", "Logging", "true", "", "", "", "Logfile=NotEmpty", "", "",
							"MaxRows", "Max Rows", "int", "-1", "", @"Limits the number of rows returned rows when no aggregation or group by is used in the query. This helps avoid performance issues at design time.", "false", "", "true", "", "", "", "", "", "",
							"NoCursorTimeout", "No Cursor Timeout", "bool", "false", "", @"The server normally times out idle cursors after an inactivity period (10 minutes) to prevent excess memory use. Set this option to prevent that.", "false", "", "true", "", "", "", "", "", "",
							"Offline", "Offline", "bool", "false", "", @"Use offline mode to get the data from the cache instead of the live source.", "false", "Caching", "true", "", "", "", "", "", "",
							"Other", "Other", "string", "", "", @"These hidden properties are used only in specific use cases.", "false", "", "true", "", "", "", "", "", "",
							"Pagesize", "Pagesize", "int", "4096", "", @"The maximum number of results to return per page from MongoDB.", "false", "", "true", "", "", "", "", "", "",
							"Password", "Password", "string", "", "", @"The password used to authenticate the user.", "true", "Authentication", "true", "PASSWORD", "3", "1", "AuthScheme=Auto,Password,Basic,NTLM,Digest,Negotiate,SharePointOnline,AzureHDInsight", "", "",
							"PoolIdleTimeout", "Pool Idle Timeout", "int", "60", "", @"The allowed idle time for a connection before it is closed.", "false", "", "true", "", "", "", "UseConnectionPooling=true", "", "",
							"PoolMaxSize", "Pool Max Size", "int", "100", "", @"The maximum connections in the pool.", "false", "", "true", "", "", "", "UseConnectionPooling=true", "", "",
							"PoolMinSize", "Pool Min Size", "int", "1", "", @"The minimum number of connections in the pool.", "false", "", "true", "", "", "", "UseConnectionPooling=true", "", "",
							"PoolWaitTime", "Pool Wait Time", "int", "60", "", @"The max seconds to wait for an available connection.", "false", "", "true", "", "", "", "UseConnectionPooling=true", "", "",
							"Port", "Port", "string", "27017", "", @"The port for the MongoDB database.", "true", "Authentication", "true", "", "4", "1", "", "", "",
							"PseudoColumns", "Pseudo Columns", "string", "", "", @"This property indicates whether or not to include pseudo columns as columns to the table.", "false", "", "true", "", "", "", "", "", "",
							"QueryPassthrough", "Query Passthrough", "bool", "False", "", @"This option passes the query to MongoDB as-is.", "false", "", "true", "", "", "", "", "", "",
							"Readonly", "Readonly", "bool", "false", "", @"You can use this property to enforce read-only access to MongoDB from the provider.", "false", "", "true", "", "", "", "", "", "",
							"ReadPreference", "Read Preference", "string", "", "", @"Set this to a strategy for reading from a replica set. Accepted values are primary, primaryPreferred, secondary, secondaryPreferred, and nearest.", "false", "", "true", "", "", "", "", "", "",
							"ReplicaSet", "Replica Set", "string", "", "", @"This property allows you to specify multiple servers in addition to the one configured in Server and Port . Specify both a server name and port; separate servers with a comma.", "false", "Database", "true", "", "5", "1", "", "", "",
							"RowScanDepth", "Row Scan Depth", "int", "100", "", @"The maximum number of rows to scan to look for the columns available in a table.", "false", "", "true", "", "", "", "", "", "",
							"RTK", "RTK", "string", "", "", @"The runtime key used for licensing.", "false", "", "true", "", "", "", "", "", "",
							"Server", "Server", "string", "", "", @"The host name or IP address of the server hosting the MongoDB database.", "true", "Authentication", "true", "", "1", "1", "", "", "",
							"SlaveOK", "Slave OK", "bool", "false", "", @"This property sets whether the provider is allowed to read from secondary (slave) servers.", "false", "", "true", "", "", "", "", "", "",
							"SSHAuthMode", "SSH Auth Mode", "string", "Password", "None,Password,Public_Key", @"The authentication method to be used to log on to an SFTP server.", "false", "SSH", "true", "", "1", "5", "AuthScheme=SFTP", "", "",
							"SSHClientCert", "SSH Client Cert", "string", "", "", @"A certificate to be used for authenticating the user.", "false", "SSH", "true", "", "2", "5", "AuthScheme=SFTP", "", "",
							"SSHClientCertPassword", "SSH Client Cert Password", "string", "", "", @"The password of the SSHClientCert certificate if it has one.", "false", "SSH", "true", "PASSWORD", "3", "5", "AuthScheme=SFTP", "", "",
							"SSHClientCertSubject", "SSH Client Cert Subject", "string", "*", "", @"The subject of the SSH client certificate.", "false", "SSH", "true", "", "4", "4", "SSHServer=NotEmpty", "", "",
							"SSHClientCertType", "SSH Client Cert Type", "string", "PUBLIC_KEY_FILE", "USER,MACHINE,PFXFILE,PFXBLOB,JKSFILE,JKSBLOB,PEMKEY_FILE,PEMKEY_BLOB,PUBLIC_KEY_FILE,PUBLIC_KEY_BLOB,SSHPUBLIC_KEY_BLOB,P7BFILE,P7BBLOB,SSHPUBLIC_KEY_FILE,PPKFILE,PPKBLOB,XMLFILE,XMLBLOB", @"The type of SSHClientCert certificate.", "false", "SSH", "true", "", "4", "5", "AuthScheme=SFTP", "", "",
							"SSHPassword", "SSH Password", "string", "", "", @"The SSH password.", "false", "SSH", "true", "PASSWORD", "7", "1", "SSHServer=NotEmpty", "", "",
							"SSHPort", "SSH Port", "string", "22", "", @"The SSH port.", "false", "SSH", "true", "", "7", "1", "SSHServer=NotEmpty", "", "",
							"SSHServer", "SSH Server", "string", "", "", @"The SSH server.", "false", "SSH", "true", "", "7", "1", "", "", "",
							"SSHServerFingerprint", "SSH Server Fingerprint", "string", "", "", @"The SSH server fingerprint.", "false", "SSH", "true", "", "7", "1", "SSHServer=NotEmpty", "", "",
							"SSHUser", "SSH User", "string", "", "", @"The SSH user.", "false", "SSH", "true", "", "7", "1", "SSHServer=NotEmpty", "", "",
							"SSLClientCert", "SSL Client Cert", "string", "", "", @"The TLS/SSL client certificate store for SSL Client Authentication (2-way SSL).", "false", "SSL", "true", "SENSITIVE", "1", "4", "", "", "MULTILINE",
							"SSLClientCertPassword", "SSL Client Cert Password", "string", "", "", @"The password for the TLS/SSL client certificate.", "false", "SSL", "true", "PASSWORD", "3", "4", "SSLClientCert=NotEmpty", "", "",
							"SSLClientCertSubject", "SSL Client Cert Subject", "string", "*", "", @"The subject of the TLS/SSL client certificate.", "false", "SSL", "true", "", "4", "4", "SSLClientCert=NotEmpty", "", "",
							"SSLClientCertType", "SSL Client Cert Type", "string", "USER", "USER,MACHINE,PFXFILE,PFXBLOB,JKSFILE,JKSBLOB,PEMKEY_FILE,PEMKEY_BLOB,PUBLIC_KEY_FILE,PUBLIC_KEY_BLOB,SSHPUBLIC_KEY_FILE,SSHPUBLIC_KEY_BLOB,P7BFILE,PPKFILE,XMLFILE,XMLBLOB", @"The type of key store containing the TLS/SSL client certificate.", "false", "SSL", "true", "", "2", "4", "SSLClientCert=NotEmpty", "", "",
							"SSLServerCert", "SSL Server Cert", "string", "", "", @"The certificate to be accepted from the server when connecting using TLS/SSL.", "false", "", "true", "", "", "", "", "", "MULTILINE",
							"SupportEnhancedSQL", "Support Enhanced SQL", "bool", "True", "", @"This property enhances SQL functionality beyond what can be supported through the API directly, by enabling in-memory client-side processing.", "false", "", "true", "", "", "", "", "", "",
							"Tables", "Tables", "string", "", "", @"This property restricts the tables reported to a subset of the available tables. For example, Tables=TableA,TableB,TableC.", "false", "Schema", "true", "", "", "", "", "", "",
							"Timeout", "Timeout", "int", "60", "", @"The value in seconds until the timeout error is thrown, canceling the operation.", "false", "", "true", "", "", "", "", "", "",
							"TypeDetectionScheme", "Type Detection Scheme", "string", "RowScan", "", @"Comma-separated options for how the provider will scan the data to determine the fields and datatypes in each document collection.", "false", "", "true", "", "", "", "", "", "",
							"UseConnectionPooling", "Use Connection Pooling", "bool", "False", "", @"This property enables connection pooling.", "false", "", "true", "", "", "", "", "", "",
							"UseFindAPI", "Use Find API", "string", "False", "", @"Execute MongoDB queries using db.collection.find().", "false", "Other", "true", "", "", "", "", "", "",
							"User", "User", "string", "", "", @"The MongoDB user account used to authenticate.", "true", "Authentication", "true", "", "2", "1", "AuthScheme=Auto,Password,Basic,NTLM,Digest,Negotiate,SharePointOnline,AzureHDInsight", "", "",
							"UseSSH", "Use SSH", "bool", "false", "", @"Use SSH.", "false", "SSH", "true", "", "", "", "", "", "",
							"UseSSL", "Use SSL", "bool", "false", "", @"This field sets whether SSL is enabled.", "false", "Authentication", "true", "", "", "", "", "", "",
							"Verbosity", "Verbosity", "string", "1", "", @"The verbosity level that determines the amount of detail included in the log file.", "false", "Logging", "true", "", "", "", "", "", "",
							"Views", "Views", "string", "", "", @"Restricts the views reported to a subset of the available tables. For example, Views=ViewA,ViewB,ViewC.", "false", "Schema", "true", "", "", "", "", "", "",

		    };
		    // Returns the freshly built array. Worked example of locating a setting: CacheLocation
		    // is the fifth row (index 4), so its group starts at 4×15=60. Its name is at 60, its
		    // default path at 63, its category "Caching" at 67, and its editor hint
		    // "FOLDERSELECTOR" at 60+14=74. The settings count is the array length divided by
		    // fifteen. Conditions in column 12 refer to other settings by name, for example the
		    // pool size rows depend on "UseConnectionPooling=true". A consumer evaluating them
		    // must look up the named setting's current value, not its position.
		    return ret;
	    }
	}
}
