/*
 * Log holds one data-contract log entry. Its string-taking constructors turn category and
 * event-type names into enums through the two Parse helpers, which fall back to UNKNOWN, and
 * GetRuleViolations reports a missing action resource key. LogList is a plain named list of
 * entries.
 */
namespace Agent.Core.Logging
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Diagnostics.Eventing.Reader;
	using System.Runtime.Serialization;

	[DataContract]
	public class Log
	{
		[DataMember]
		public DateTime Timestamp { get; set; }
		[DataMember]
		public string ActionResourceKey { get; set; }
        [DataMember]
		public LogCategory Category { get; set; }
		[DataMember]
		public string ActionParams { get; set; }
		[DataMember]
		public LogEventType EventType { get; set; }
		[DataMember]
		public List<string> IP { get; set; }
		[DataMember]
		public String MachineName { get; set; }
		[DataMember]
		public String UserName { get; set; }
		[DataMember]
		public bool Forwarded { get; set; }

		public Log() 
        {
        }

		/// <summary>
		/// Timestamp is local time from DateTime.Now; both constructors leave IP, MachineName,
		/// UserName and Forwarded at null or false.
		/// </summary>
		public Log(string actionResourceKey, string category, string logEventType, string actionParams)
		{
			this.Timestamp = DateTime.Now;
			this.ActionResourceKey = actionResourceKey;
			this.ActionParams = actionParams;

			this.Category = ParseCategory(category);
			this.EventType = ParseLogEventType(logEventType);
		} 

		public Log(DateTime timestamp, string actionResourceKey, string category, string logEventType, string actionParams)
		{
			this.Timestamp = timestamp;
			this.ActionResourceKey = actionResourceKey;
			this.ActionParams = actionParams;

			this.Category = ParseCategory(category);
			this.EventType = ParseLogEventType(logEventType);
		}

		public List<RuleViolation> GetRuleViolations()
		{
			var ruleViolations = new List<RuleViolation>();
			// Null and empty both fail, but a whitespace-only key passes.
			if (String.IsNullOrEmpty(this.ActionResourceKey))
			{
				ruleViolations.Add(new RuleViolation("ActionResourceKey", this.ActionResourceKey, "Action resource key is required."));
			}
			return ruleViolations;
		}

		private LogCategory ParseCategory(string logCategory)
		{
			var category = LogCategory.UNKNOWN;

			try
			{
				// Enum.Parse is case-sensitive and throws on null or unknown names, so
				// "USER_STATS" parses while "user_stats" falls back to UNKNOWN; a numeric string
				// such as "99" parses even if no member has that value.
				category = (LogCategory)Enum.Parse(typeof(LogCategory), logCategory);
			}
			catch { Trace.Write("Unknown category: "); }

			return category;
		}

		private LogEventType ParseLogEventType(string logType)
		{
			var eventType = LogEventType.UNKNOWN;

			try
			{
				eventType = (LogEventType)Enum.Parse(typeof(LogEventType), logType);
			}
			catch { Trace.Write("Unknown event type: "); }

			return eventType;
		}
	}

	public class LogList : List<Log> {}
}
