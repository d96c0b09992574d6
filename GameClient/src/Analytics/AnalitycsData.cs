/*
 * Plain value bundle of per-player session counters and signup date for analytics.
 */
using UnityEngine;

namespace GameClient.Analytics
{
    public struct AnalitycsData
    {
        public int sessionNum;
        public string signupDate;
        public int matchesCountInCurrentSeesion;
    }    
}
