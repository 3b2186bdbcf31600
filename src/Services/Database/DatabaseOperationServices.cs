/*
 * Runs as a hosted background worker that drains the shared DataBaseOperationCache queue and
 * applies each message through one TSqlContext. ExecuteAsync loops until shutdown is requested,
 * calling DatabaseIslemiYap on each pass. That method empties whatever is queued and dispatches on
 * the message type to insert, update, delete or run a raw command. It then waits one second before
 * the next pass.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using GalbeLor.Data;
using GalbeLor.Model.General.Entities;
using System.Threading;
using System.Threading.Tasks;

namespace GalbeLor.Helper.Services.Database
{
    public class DatabaseOperationServices : BackgroundService
    {
        private readonly TSqlContext tsqlContext;
        public IConfiguration configuration { get; }
        public DatabaseOperationServices(IConfiguration configuration) : this(configuration.GetConnectionString("MSSQLConnection"))
        {
        }
        public DatabaseOperationServices(string ConnectionString)
        {
            tsqlContext = new(ConnectionString);
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                await DatabaseIslemiYap(stoppingToken);
            }
        }
        public async Task DatabaseIslemiYap(CancellationToken stoppingToken)
        {
            // Count is read again on every iteration, so messages added while the queue is
            // draining are handled in the same call. An exception from any database call
            // propagates out and ends ExecuteAsync, and the failed message has already left the
            // queue.
            while (DataBaseOperationCache.WaitingMessages.Count > 0)
            {
                var message = DataBaseOperationCache.GetNextDatabaseMessage();
                // A null comes back when the queue emptied between the Count check and TryTake,
                // and it is skipped.
                if (message is not null)
                    if (message.Islem == DatabaseMessageType.Insert)
                    {
                        var model = message.ObjectEntity;
                        // The generated id is stored on the queued entity itself.
                        model.Id = await tsqlContext.AddAsync<ModelBase>(message.ObjectEntity, insertSetId: false);
                    }
                    else if (message.Islem == DatabaseMessageType.Update)
                    {
                        await tsqlContext.UpdateAsync<ModelBase>(message.ObjectEntity);
                    }
                    else if (message.Islem == DatabaseMessageType.Delete)
                    {
                        await tsqlContext.RemoveAsync<ModelBase>(message.ObjectEntity);
                    }
                    else
                        if (message.Islem == DatabaseMessageType.TSql)
                    {
                        await tsqlContext.ExecuteAsync(message.TSqlCommand, message.ObjectEntity);
                    }
            }
            // The delay only starts once the queue is empty. Cancelling during it throws
            // TaskCanceledException, which ends the ExecuteAsync loop.
            await Task.Delay(1000, stoppingToken);
        }
    }
}
