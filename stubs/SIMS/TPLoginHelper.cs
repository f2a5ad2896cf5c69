// Stand-in for SIMS .net's login process: logs in to the school's database of School.cs.
using System;
using System.IO;
using SIMS;
using SIMS.Processes;

namespace TPLoginProcess
{
    public static class TPLoginHelper
    {
        public static bool login(string user, string password, string server, string database)
        {
            try
            {
                Cache.CurrentDatabase = School.Open(server, database);
            }
            catch (IOException)
            {
                return false;
            }
            if (!School.CanLogin(Cache.CurrentDatabase, user, password))
            {
                Cache.CurrentDatabase = null;
            }
            return Cache.CurrentDatabase != null;
        }

        public static void SIMSLogout()
        {
            Cache.CurrentDatabase = null;
        }
    }
}
