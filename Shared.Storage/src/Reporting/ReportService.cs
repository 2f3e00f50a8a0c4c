/*
 * Reads reports from the enabled report generators and lets callers wait until one report reaches
 * a wanted change position. Both wait overloads pass WaitForEventAsync four things: a delegate
 * that fetches the report through GetReportAsync, a predicate, a selector that takes
 * ReportAfterSave from each ReportSaved event, and the timeout. The predicate also records the
 * last matching report it examined, so a timeout can still return something. GetReportAsync looks
 * up the generator by name on every call.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared;
using ManicTime.Storage;

namespace Shared.Storage.Reporting
{
	public class ReportService
	{
		private readonly IObservable<ReportSaved> _reportSavedObservable;
		private readonly ReportGeneratorRegistry _reportGeneratorRegistry;

		public ReportService(IObservable<ReportSaved> reportSavedObservable, ReportGeneratorRegistry reportGeneratorRegistry)
		{
			_reportSavedObservable = reportSavedObservable;
			_reportGeneratorRegistry = reportGeneratorRegistry;
		}

		/// <summary>
		/// Returns report or last available report when waitTimeout occurs when waiting for report with given last change.
		/// </summary>
		public async Task<Report> WaitForReportAsync(
			string reportName, 
			string timelinePublishKey, 
			RandomSequence expectedLastChange,
			TimeSpan waitTimeout, 
			CancellationToken cancellationToken)
		{
			// Assigned inside the predicate only after the name and publish key match, so it holds
			// the latest matching report examined; it stays null if no matching report was ever
			// seen.
			Report lastReport = null;
			var report = await _reportSavedObservable.WaitForEventAsync(
				() => GetReportAsync(reportName, timelinePublishKey, cancellationToken), 
				r => r != null && r.ReportName == reportName && r.TimelinePublishKey == timelinePublishKey && 
					Equals((lastReport = r).SubscriptionPosition, expectedLastChange),
				e => e.ReportAfterSave,
				waitTimeout, cancellationToken)
				.ConfigureAwait(false);

			// A null result from the wait falls back to the last matching report examined, which
			// may be at a different change position than expected.
			return report ?? lastReport;
		}

		/// <summary>
		/// Returns report or last available report when waitTimeout occurs when waiting for report with given last change.
		/// </summary>
		public async Task<Report> WaitForReportAsync(
			string reportName, 
			string timelinePublishKey, 
			int minChangeSequence,
			TimeSpan waitTimeout, 
			CancellationToken cancellationToken)
		{
			Report lastReport = null;
			// When minChangeSequence is 0, the first matching report is accepted and lastReport is
			// never assigned. Otherwise a minChangeSequence of 5 rejects a report at sequence 4
			// but remembers it, and accepts sequence 5 or later. A null SubscriptionPosition makes
			// the comparison false.
			var report = await _reportSavedObservable.WaitForEventAsync(
				() => GetReportAsync(reportName, timelinePublishKey, cancellationToken), 
				r => r != null && r.ReportName == reportName && r.TimelinePublishKey == timelinePublishKey && 
					(minChangeSequence == 0 || ((lastReport = r).SubscriptionPosition?.Sequence >= minChangeSequence)),
				e => e.ReportAfterSave,
				waitTimeout, cancellationToken)
				.ConfigureAwait(false);

			return report ?? lastReport;
		}

		public Task<Report> GetReportAsync(string reportName, string timelinePublishKey, CancellationToken cancellationToken)
		{
			return GetReportGenerator(reportName).GetReportAsync(timelinePublishKey, cancellationToken);
		}

		public async Task<Report[]> GetReportsAsync(CancellationToken cancellationToken)
		{
			var reports = new System.Collections.Generic.List<Report>();
			// Generators are queried one after another and their results are concatenated in
			// registry order; an exception from any generator propagates and discards the results
			// gathered so far.
			foreach (var reportGenerator in _reportGeneratorRegistry.GetEnabledReportGenerators())
			{
				reports.AddRange(await reportGenerator.GetReportsAsync(cancellationToken).ConfigureAwait(false));
			}
			return reports.ToArray();
		}

		private IReportGenerator GetReportGenerator(string reportName)
		{
			// Matches on ReportNames.Get of each enabled generator, and the first match wins; a
			// disabled generator counts as not found.
			var reportGenerator = _reportGeneratorRegistry.GetEnabledReportGenerators()
				.FirstOrDefault(rg => ReportNames.Get(rg) == reportName);
			if (reportGenerator == null)
				throw new InvalidOperationException($"Report '{reportName}' not found.");

			return reportGenerator;
		}
	}
}
