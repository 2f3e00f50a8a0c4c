using System;
using System.Reactive.Subjects;

namespace Shared.Storage.Reporting.Sql
{
    /// <summary>
    /// Announces every report saved to the report database, once its transaction committed.
    /// </summary>
    public class SqlEntityReportCache : IObservable<ReportSaved>
    {
        private readonly Subject<ReportSaved> _reportSaved = new Subject<ReportSaved>();

        public void OnReportSaved(Report report)
        {
            _reportSaved.OnNext(new ReportSaved(report));
        }

        public IDisposable Subscribe(IObserver<ReportSaved> observer)
        {
            return _reportSaved.Subscribe(observer);
        }
    }
}
