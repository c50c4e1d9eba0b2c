/*
 * Installed as ReactiveUI's default exception handler. Each callback logs at Fatal level, then
 * schedules a throw on the main-thread scheduler, so the exception surfaces on the UI thread
 * instead of ending silently inside a pipeline.
 */
using System;
using System.Reactive.Concurrency;
using ReactiveUI;
using Serilog;

namespace Obvavia.LinLab3;

public class LogObservableExceptionHandler : IObserver<Exception>
{
    public void OnNext(Exception value)
    {
        Log.Fatal(value, "ReactiveUI OnNext catch");

        Scheduler.Schedule(RxApp.MainThreadScheduler, () => { throw value; });
    }

    public void OnError(Exception error)
    {
        Log.Fatal(error, "ReactiveUI OnError catch");

        Scheduler.Schedule(RxApp.MainThreadScheduler, () => { throw error; });
    }

    public void OnCompleted()
    {
        Log.Fatal("ReactiveUI OnCompleted");

        Scheduler.Schedule(RxApp.MainThreadScheduler, static () => { throw new NotImplementedException(); ; });
    }
}
