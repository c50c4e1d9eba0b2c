/*
 * Receives exceptions routed to ReactiveUI's default handler and logs each as fatal. It then
 * rethrows the exception from a job on the main thread scheduler, so it surfaces there and not
 * inside the observable chain.
 */
using System;
using ReactiveUI;
using Serilog;

namespace Obvavia.LinLab3;
/// <summary>
/// Logs exceptions passed to the ReactiveUI default exception handler and rethrows them on the main thread.
/// </summary>
public class LogObservableExceptionHandler : IObserver<Exception>
{
    public void OnNext(Exception value)
    {
        Log.Fatal(value, "ReactiveUI OnNext catch");
        System.Reactive.Concurrency.Scheduler.Schedule(
            RxApp.MainThreadScheduler,
            () => { throw value; }
        );
    }

    public void OnError(Exception error)
    {
        Log.Fatal(error, "ReactiveUI OnError catch");
        System.Reactive.Concurrency.Scheduler.Schedule(
            RxApp.MainThreadScheduler,
            () => { throw error; }
        );
    }

    public void OnCompleted()
    {
        Log.Fatal("ReactiveUI OnCompleted");
        // Completion of the handler stream is also treated as fatal, surfacing as a
        // NotImplementedException on the main thread.
        System.Reactive.Concurrency.Scheduler.Schedule(
            RxApp.MainThreadScheduler,
            () => { throw new NotImplementedException(); }
        );
    }
}
