/*
 * Finds a FREEZE_AGENT entry among the fetched jobs and reports whether one exists, together with
 * its HALTTIME text.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using PmpSdk;

namespace AgentLibrary.utils
{
    public static class OperationUtil
    {
        /// <summary>(true, HALTTIME in minutes) when the fetched jobs hold a FREEZE_AGENT job.</summary>
        public static KeyValuePair<bool, string> isFreezeAgentOperation(PMPResponse jobResponse)
        {
            // Details that are null or not an array yield (false, null), and only the first
            // matching job's HALTTIME is used.
            JToken freeze = (jobResponse.details as JArray)?.FirstOrDefault(job => "FREEZE_AGENT".Equals((string)job["OPERATION"]));
            return freeze == null ? new KeyValuePair<bool, string>(false, null) : new KeyValuePair<bool, string>(true, (string)freeze["HALTTIME"]);
        }
    }
}
