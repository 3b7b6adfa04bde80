/*
 * Holds the command-line SQL instance name and optional sa password.
 */
namespace meltaLor.DbCheck
{
    public class DbCheckOptions
    {
        public string Instance { get; set; }

        public string SAPassword{ get; set; }
    }
}
