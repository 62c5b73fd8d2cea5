namespace PmpSdk.Enumerators
{
	/// <summary>
	/// Represents the timeperiod to get the report
	/// </summary>
	/*
		Today - Represents the time period of Today
		Yesterday - Represents the time period of Yesterday
		LastSevenDays - Represents the time period of LastSevenDays
	  None - Represents no time period i.e All time
	*/
	public enum AuditDuration
	{
		/// <summary>
		/// Represents the time period of Today
		/// </summary>
		Today = 1,

		/// <summary>
		/// Represents the time period of Yesterday 
		/// </summary>
		Yesterday = 2,

		/// <summary>
		/// Represents the time period of LastSevenDays
		/// </summary>
		LastSevenDays = 3,

		/// <summary>
		/// Represents the no time period i.e ALL time 
		/// </summary>
		None = 4
	}
}
