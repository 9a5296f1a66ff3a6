namespace Dravonor.Synapse.Agent.PlugIn.Interfaces
{
	/// <summary>
	/// Per-host request timings; reads return milliseconds while AddSample takes microseconds, so a
	/// sample of 1500 reads back as about 1 ms, and callers must not feed millisecond values into
	/// AddSample.
	/// </summary>
	public interface IHttpStatistics
	{
		/// <summary>
		/// Provides the average http request duration in millseconds for the specified host.
		/// </summary>
		/// <param name="host">
		/// The typical host value is the one of Synapse enterprise service name:
		/// EpiphanySecurity, ManagedDataSource, Integration.Export, etc) -or-
		/// other vendor-based http request host value:
		/// Google.com, Bing.com, PACS, etc)
		/// </param>
		/// <returns></returns>
		long GetAverage( string host );

		/// <summary>
		/// Provides the minimum http request duration in millseconds for the specified host.
		/// </summary>
		/// <param name="host">
		/// The typical host value is the one of Synapse enterprise service name:
		/// EpiphanySecurity, ManagedDataSource, Integration.Export, etc) -or-
		/// other vendor-based http request host value:
		/// Google.com, Bing.com, PACS, etc)
		/// </param>
		/// <returns></returns>
		long GetMinValue( string host );

		/// <summary>
		/// Provides the most recent http request duration in millseconds for the specified host.
		/// </summary>
		/// <param name="host">
		/// The typical host value is the one of Synapse enterprise service name:
		/// EpiphanySecurity, ManagedDataSource, Integration.Export, etc) -or-
		/// other vendor-based http request host value:
		/// Google.com, Bing.com, PACS, etc)
		/// </param>
		/// <returns></returns>
		long MostRecent( string host );

		/// <summary>
		/// Adds microsecond duration to the specified host
		/// </summary>
		/// <param name="host"></param>
		/// <param name="sample">
		/// The duration of an HTTP request execution in microseconds
		/// </param>
		void AddSample( string host, long sample );
	}
}
