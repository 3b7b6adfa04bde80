using System;
using System.Data.SqlClient;
using System.Diagnostics;

namespace meltaLor.DbCheck
{
    class Program
    {
        static void Main(string[] args)
        {
            // Set the exit code to Unknown failure by default.
            Environment.ExitCode = (int)ExitCodes.UnknownFailure;

            // Route the trace to a Console.
            Trace.Listeners.Add(new ConsoleTraceListener
            {
                TraceOutputOptions = TraceOptions.ThreadId | TraceOptions.DateTime
            });

            DbCheckOptions dbOptions = new DbCheckOptions();

            // Parse the arguments into the DbCheckOptions.  
            //
            // Only accept -i or --instance as the name of the local SQL instance.
            //
            // Only accept --sapasswd as the -sa password if provided.
            //
            try
            {
                // A name flag given last with no value throws IndexOutOfRangeException, which ends
                // parsing but keeps the values already read.
                for (int iArg = 0; iArg < args.Length; ++iArg)
                {
                    string argPair = args[iArg];
                    string argName = "";

                    if (argPair.StartsWith("--"))
                    {
                        // Trim strips dashes from both ends, so "--instance-" also matches.
                        argName = argPair.Trim(new char[] { '-' });
                    }
                    else if (argPair.StartsWith("-"))
                    {
                        argName = argPair.Substring(1);
                    }
                    else
                    {
                        throw new Exception("Could not parse " + argPair + " into an argument name.");
                    }

                    // Unknown names are skipped, but their value then comes up as a name and,
                    // lacking a dash, throws and ends parsing.
                    switch (argName.ToLower())
                    {
                        case "i":
                        case "instance":
                            dbOptions.Instance = args[iArg + 1];
                            ++iArg;
                            break;
                        case "sapasswd":
                            dbOptions.SAPassword = args[iArg + 1];
                            ++iArg;
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                // Parse errors do not stop the run; the check goes on with whatever options were
                // set.
                Trace.TraceError(ex.ToString());
            }
            
            // Set a default target Database instance name.
            if (dbOptions.Instance == null)
                dbOptions.Instance = "SQLMeltalor";

            // Check this Database instance target.
            try
            {
                // Declared outside the inner try so the SqlException handler can report the
                // DataSource.
                SqlConnectionStringBuilder connectionString = new SqlConnectionStringBuilder();

                try
                {
                    // ".\" targets a named instance on the local machine, e.g. ".\SQLMeltalor".
                    connectionString.DataSource = @".\" + dbOptions.Instance;

                    // An empty password counts as absent and falls back to Windows Authentication.
                    if (!string.IsNullOrEmpty(dbOptions.SAPassword))
                    {
                        connectionString.UserID = "sa";
                        connectionString.Password = dbOptions.SAPassword;
                    }
                    else
                    {
                        // Use integrated security (Windows Authentication)
                        connectionString.IntegratedSecurity = true;
                    }

                    using (SqlConnection conn = new SqlConnection(connectionString.ToString()))
                    {
                        conn.Open();
                    }
                    
                    // Database was successfully connected to.
                    Environment.ExitCode = (int)ExitCodes.DatabaseInstalled;
                }
                catch (SqlException ex)
                {
                    // Database instance is not installed, or credentials are incorrect
                    Trace.TraceInformation("Exception when trying to connect to [{0}]; {1}", connectionString.DataSource, ex);
                    Environment.ExitCode = (int)ExitCodes.DatabaseNotInstalled;
                }

            }
            catch (Exception ex)
            {
                // An AggregateException is reduced to its first inner exception.
                ex = (ex as AggregateException)?.Flatten().InnerException ?? ex;
                Trace.TraceError("Exception when running Db Check Cli application; {0}", ex);
            }
        }
    }
}
