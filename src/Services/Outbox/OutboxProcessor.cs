/*
 * Runs a background loop that forwards queued outbox records to the ISevenRoomsClient. After a
 * short start delay, it fetches a batch of pending records from the repository every few seconds.
 * For each record it chooses a handler by event type, deserializes the JSON payload and calls the
 * matching API method. A successful call marks the record sent. An exception schedules a retry
 * with exponential backoff, or marks the record failed at the retry limit, and writes an audit
 * entry. Records that are unparsable, null or of an unknown type are marked sent so they are not
 * retried.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json;
using Resto.Front.Api;
using SyrveSevenRooms.DAL.Entities;
using SyrveSevenRooms.Data;
using SyrveSevenRooms.Enums;
using SyrveSevenRooms.Extensions;
using SyrveSevenRooms.Services.Cfg;
using SyrveSevenRooms.SevenRoomsApi;
using SyrveSevenRooms.SevenRoomsApi.DTO.BasketUpdate;

namespace SyrveSevenRooms.Services.Outbox
{
	internal sealed class OutboxProcessor : IHostedService
	{
		private readonly ISettingsService _settings;
		private readonly ISevenRoomsClient _api;
		private readonly IRepository _repo;
		private readonly ILog _log;
		/// <summary>
		/// Linked to the host's token in StartAsync, so either host shutdown or StopAsync cancels
		/// the loop.
		/// </summary>
		private CancellationTokenSource _cts;

		private const int InitialDelaySeconds = 3;
		private const int TickIntervalSeconds = 5;
		private const int BatchSize = 20;

		public OutboxProcessor(ISettingsService settings, ISevenRoomsClient api, IRepository repo, ILog log)
		{
			_settings = settings;
			_api = api;
			_repo = repo;
			_log = log;
		}

		public Task StartAsync(CancellationToken ct)
		{
			_cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
			// Not awaited, so host startup is not blocked; RunLoopAsync handles its own
			// exceptions.
			_ = RunLoopAsync(_cts.Token);
			return Task.CompletedTask;
		}

		public Task StopAsync(CancellationToken ct)
		{
			_cts?.Cancel();
			return Task.CompletedTask;
		}

		private async Task RunLoopAsync(CancellationToken ct)
		{
			try
			{
				await Task.Delay(TimeSpan.FromSeconds(InitialDelaySeconds), ct).ConfigureAwait(false);

				while (!ct.IsCancellationRequested)
				{
					try
					{
						// An error in one tick is logged and swallowed so the loop keeps running;
						// only cancellation, raised from Task.Delay, ends it.
						ProcessPendingItems();
					}
					catch (Exception ex)
					{
						_log.DebugError("Outbox processor error", ex);
					}

					await Task.Delay(TimeSpan.FromSeconds(TickIntervalSeconds), ct).ConfigureAwait(false);
				}
			}
			catch (OperationCanceledException)
			{
			}
		}

		private void ProcessPendingItems()
		{
			var items = _repo.GetPendingOutboxItems(BatchSize);
			if (items.Count > 0 && _settings.ExtendedLogs)
			{
				_log.DebugInfo($"Outbox: processing {items.Count} pending items");
			}

			foreach (var item in items)
			{
				ProcessItem(item);
			}
		}

		private void ProcessItem(OutboxEntity item)
		{
			try
			{
				switch (item.EventType)
				{
					case OutboxEventType.UpdateReservationAddCheck:
						Dispatch<CheckNumberPayload>(item, p =>
						{
							// The API call comes first: if it throws, the check number is not
							// recorded locally and the item takes the retry path.
							_api.AddCheckNumber(p.ReservationId, p.CheckNumber);
							_repo.AddSyncedCheckNumber(p.ReservationId, p.CheckNumber);
						});
						break;

					case OutboxEventType.UpdateReservationRemoveCheck:
						Dispatch<CheckNumberPayload>(item, p =>
						{
							_api.RemoveCheckNumber(p.ReservationId, p.CheckNumber);
							_repo.RemoveSyncedCheckNumber(p.ReservationId, p.CheckNumber);
						});
						break;

					case OutboxEventType.UpdateReservationStatus:
						Dispatch<StatusUpdatePayload>(item, p =>
						{
							_api.UpdateReservationStatus(p.ReservationId, p.Status);
						});
						break;

					case OutboxEventType.UpdateBasket:
						Dispatch<BasketUpdatePayload>(item, _api.UpdateBasket);
						break;

					case OutboxEventType.UpdateReservationTables:
						Dispatch<TableUpdatePayload>(item, p =>
						{
							_api.UpdateReservationTables(p.ReservationId, p.TableNumbers);
						});
						break;

					default:
						// Marked sent so an unrecognised record is not fetched again on every
						// tick.
						_log.DebugWarn($"Unknown outbox event type: {item.EventType}");
						_repo.MarkOutboxSent(item.Id);
						break;
				}
			}
			catch (Exception ex)
			{
				var attempts = item.Attempts + 1;
				// The delay doubles per attempt: with OutboxBaseDelaySec 10, attempt 1 waits 10 s
				// and attempt 3 waits 40 s.
				var nextRetry = DateTime.UtcNow.AddSeconds(_settings.OutboxBaseDelaySec * Math.Pow(2, attempts - 1)).ToSortable();
				// With OutboxMaxRetries 5, the fifth failure sets Failed; earlier failures leave
				// the item Pending until its retry time.
				var status = attempts >= _settings.OutboxMaxRetries ? OutboxStatus.Failed : OutboxStatus.Pending;

				_repo.MarkOutboxFailed(item.Id, attempts, nextRetry, ex.Message, status);
				_log.DebugError($"Outbox item {item.Id} failed (attempt {attempts})", ex);
				_repo.LogAudit(new AuditEntry
				{
					Action = "API_ERROR",
					ReservationId = item.ReservationId,
					CheckNumber = item.CheckNumber,
					Details = $"{item.EventType} attempt {attempts}: {ex.Message}"
				});
			}
		}

		/// <summary>
		/// Marks the item sent only if the handler returns. A handler exception skips the mark and
		/// propagates to the retry handling in ProcessItem.
		/// </summary>
		private void Dispatch<T>(OutboxEntity item, Action<T> action) where T : class
		{
			if (!TryDeserialize(item, out T payload))
				return;

			action(payload);
			_repo.MarkOutboxSent(item.Id);
			_log.DebugInfo($"Outbox item {item.Id} ({item.EventType}) sent successfully");
		}

		/// <summary>
		/// Returns false after marking the item sent when the JSON is malformed or deserializes to
		/// null, so bad payloads are dropped rather than retried; exceptions other than
		/// JsonException reach the caller.
		/// </summary>
		private bool TryDeserialize<T>(OutboxEntity item, out T result) where T : class
		{
			result = default;

			try
			{
				result = JsonConvert.DeserializeObject<T>(item.PayloadJson);
			}
			catch (JsonException jex)
			{
				_log.DebugError($"Failed to parse {item.EventType} payload (id={item.Id})", jex);
				_repo.MarkOutboxSent(item.Id);
				return false;
			}

			if (result != null)
				return true;

			_log.DebugWarn($"{item.EventType} payload is null (id={item.Id})");
			_repo.MarkOutboxSent(item.Id);
			return false;
		}
	}
}
