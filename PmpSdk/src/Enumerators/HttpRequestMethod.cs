namespace PmpSdk.Enumerators
{
	/// <summary>
	/// Represents the Http Request method types
	/// </summary>
	/*
		Get - Represents http request method type as GET
		Post - Represents http request method type as POST
		Put - Represents http request method type as PUT
		Delete - Represents http request method type as DELETE
	*/
	public enum HttpRequestMethod
	{
		/// <summary>
		/// Represents http request method type as GET
		/// </summary>
		Get 	= 1,

		/// <summary>
		/// Represents http request method type as POST
		/// </summary>
		Post 	= 2,

		/// <summary>
		/// Represents http request method type as PUT
		/// </summary>
		Put 	= 3,

		/// <summary>
		/// Represents http request method type as DELETE
		/// </summary>
		Delete 	= 4
	}
}
