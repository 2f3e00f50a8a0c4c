/*
 * Relays screenshot storage changes through one subject that lives as long as the observer. Start
 * subscribes to commit events and turns each into a ScreenshotCreated change, and Stop drops that
 * subscription. Push turns a change plus a path into an event only while started. Subscribers
 * taken from Observe stay attached across stop and start.
 */
namespace Shared.ScreenshotStorage.AzureBlob.Blob
{
	using System;
	using System.Reactive.Linq;
	using System.Reactive.Subjects;
	using Oblatix.ManicTime.Shared.Screenshots.Storage;
	using Oblatix.ManicTime.Shared.Screenshots.Storage.Observer;
	using Oblatix.ManicTime.Shared.Screenshots.Storage.Store;

	public class AzureBlobStorageObserver
	{
		readonly Subject<ScreenshotStorageEntityChanged> _entityChangeSubject = new Subject<ScreenshotStorageEntityChanged>();
		private readonly ScreenshotStore _screenshotStore;
		private readonly IObservable<ScreenshotStreamCommitedEvent> _screenshotStreamCommitedObservable;
		private bool _observingChanges;
		private IDisposable _screenshotStreamCommitedSubscription;

		public AzureBlobStorageObserver(
			ScreenshotStore screenshotStore,
			IObservable<ScreenshotStreamCommitedEvent> screenshotStreamCommitedObservable)
		{
			_screenshotStore = screenshotStore;
			_screenshotStreamCommitedObservable = screenshotStreamCommitedObservable;
		}

		public IObservable<ScreenshotStorageEntityChanged> Observe()
		{
			return _entityChangeSubject;
		}

		public void Start()
		{
			if (_observingChanges)
			{
				throw new InvalidOperationException("Already observing changes.");
			}

			_observingChanges = true;
			_screenshotStreamCommitedSubscription = _screenshotStreamCommitedObservable.Subscribe(OnScreenshotStreamCommited);
		}

		public void Stop()
		{
			// Stop can run repeatedly, or before any start: the null-conditional dispose and the
			// reset to null make a second call do nothing.
			_screenshotStreamCommitedSubscription?.Dispose();
			_screenshotStreamCommitedSubscription = null;

			_observingChanges = false;
		}

		/// <summary>
		/// Returns true in every case, including when not started and when the path does not parse
		/// into a storage entity; such paths produce no event.
		/// </summary>
		internal bool Push(ScreenshotStorageEntityChange entityChange, ScreenshotPathWithSize screenshotPathWithSize)
		{
			if (!_observingChanges)
			{
				return true;
			}

			ScreenshotStorageEntity screenshotStorageEntity;
			if (ScreenshotStorageEntityParser.TryParseScreenshotStorageEntity(_screenshotStore, screenshotPathWithSize, out screenshotStorageEntity))
			{
				_entityChangeSubject.OnNext(Create(entityChange, screenshotStorageEntity));
			}

			return true;
		}

		void OnScreenshotStreamCommited(ScreenshotStreamCommitedEvent @event)
		{
			Push(ScreenshotStorageEntityChange.ScreenshotCreated, @event.ScreenshotPathWithSize);
		}

		ScreenshotStorageEntityChanged Create(ScreenshotStorageEntityChange entityChange, ScreenshotStorageEntity screenshotStorageEntity)
		{
			// A creation carries the entity as the third constructor argument with the second
			// null, a deletion the reverse; any other change value throws.
			switch (entityChange)
			{
				case ScreenshotStorageEntityChange.ScreenshotCreated:

					return new ScreenshotStorageEntityChanged(entityChange, null, screenshotStorageEntity);

				case ScreenshotStorageEntityChange.ScreenshotDeleted:

					return new ScreenshotStorageEntityChanged(entityChange, screenshotStorageEntity, null);

				default:
					throw new ArgumentOutOfRangeException(nameof(entityChange), entityChange, null);
			}
		}
	}
}
