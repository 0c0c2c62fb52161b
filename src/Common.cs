/*
 * Holds constants and helpers shared by server and client. Client and recipient ids travel in
 * packets as text joined with '|', and these helpers convert between that text, lists of ints and
 * lists of Client. Two ids are special: 0 addresses the server and -1 addresses all clients.
 */
using Logger.LoggerClient;
using Packets;
using System;
using System.Collections.Generic;
using CMCCommon;

namespace Roundabout
{
    /// <summary>
    /// Contains common functions shared by server and clients
    /// </summary>
    public static class Common
    {
        /// <summary>
        /// 0 matches no client in IdListToClientList unless a client has UniqueId 0.
        /// ProcessClientAction checks for it to raise its DataReceived event.
        /// </summary>
        public const int SENDDATA_SERVER = 0;
        public const int SENDDATA_ALL = -1;
        public const int UndefinedId = -1;
        public const char Separator = '|';
        public const string DefaultServerName = "Pridelio Study server";
        /// <summary>
        /// Appends "\Study Server" to the root path that the shared call returns.
        /// </summary>
        public static string REG_Path { get { return CMCCommonDefs.GetSharedComponentsRegistryRoot() + "\\Study Server"; } }
        public const string REG_UniqueId = "UniqueId";       
        public const string REG_Port = "Port";
        public const string REG_BroadcastPort = "BroadcastPort";
        public const string REG_BroadcastReplyPort = "BroadcastReplyPort";
        public const string REG_ServerName = "ServerName";

        /// <summary>
        /// Joins UniqueIds, not Ids, under a lock on the list. For example, clients with UniqueIds
        /// 3 and 7 give "3|7".
        /// </summary>
        public static string ClientListToString(List<Client> aList)
        {
            if (aList == null || aList.Count == 0)
            {
                return "";
            }
            string ret;
            lock (aList)
            {
                ret = aList[0].UniqueId.ToString();
                for (int i = 1; i < aList.Count; ++i)
                {
                    ret += Separator + aList[i].UniqueId.ToString();
                }
            }
            return ret;
        }

        /// <summary>
        /// "3|7" becomes [3, 7]. Convert.ToInt32 throws on any segment that is not a number, such
        /// as the empty one in "3||7".
        /// </summary>
        public static List<int> StringToIdList(string aList)
        {
            List<int> ret = new List<int>();
            if (aList == null || aList.Length == 0)
            {
                return ret;
            }
            string[] list = aList.Split(Separator);
            foreach (string id in list)
            {
                ret.Add(Convert.ToInt32(id));
            }
            return ret;
        }

        /// <summary>
        /// [0, 5] becomes "0|5". An empty or null list gives "".
        /// </summary>
        public static string IdListToString(List<int> aIdList)
        {
            if (aIdList == null || aIdList.Count == 0)
            {
                return "";
            }
            string ret = aIdList[0].ToString();
            for (int i = 1; i < aIdList.Count; ++i)
            {
                ret += Separator + aIdList[i].ToString();
            }
            return ret;
        }

        /// <summary>
        /// -1 means everyone only when it is the sole id. Otherwise clients are matched by UniqueId
        /// in id order: unknown ids add nothing, and an id listed twice adds its client twice.
        /// </summary>
        public static List<Client> IdListToClientList(List<Client> aClientList, List<int> aIdList)
        {
            List<Client> ret = new List<Client>();
            lock (aClientList)
            {
                if (aIdList.Count == 1 && aIdList[0] == Common.SENDDATA_ALL)
                {
                    foreach (Client c in aClientList)
                    {
                        ret.Add(c);
                    }
                    return ret;
                }
                for (int i = 0; i < aIdList.Count; ++i)
                {
                    foreach (Client c in aClientList)
                    {
                        if (c.UniqueId == aIdList[i])
                        {
                            ret.Add(c);
                        }
                    }
                }
            }
            return ret;
        }
    }
}
