/*
 * Runs event handlers on a supplied synchronization context or inline, and logs any exception a
 * handler throws instead of passing it on.
 */
using System.Threading;
using BeltaRen.Internal;

namespace BeltaRen;

internal sealed class EventDispatcher
{
    private readonly SynchronizationContext? context;
    private readonly Logger log;

    public EventDispatcher(SynchronizationContext? context, Logger log)
    {
        this.context = context;
        this.log = log;
    }

    public void Raise(Action action)
    {
        if (context is not null)
        {
            // Post queues the handler and returns at once, so Raise does not wait for it on this
            // path.
            context.Post(_ => Invoke(action), null);
            return;
        }

        Invoke(action);
    }

    private void Invoke(Action action)
    {
        try
        {
            action();
        }
        catch (Exception ex)
        {
            log.Error($"An event handler threw {ex.GetType().Name}: {ex.Message}");
        }
    }
}
