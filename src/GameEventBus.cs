/*
 * Routes messages by generic type argument: each type lazily gets one shared R3 subject, which
 * Publish feeds and Subscribe attaches handlers to.
 */
using System;
using System.Collections.Generic;
using R3;

public sealed class GameEventBus : GenericSingleton<GameEventBus>, IGameEventBus
{
    private readonly Dictionary<Type, object> subjects = new Dictionary<Type, object>();

    public IDisposable Subscribe<T>(Action<T> handler)
    {
        if (handler == null) throw new ArgumentNullException(nameof(handler));
        return GetSubject<T>().Subscribe(handler);
    }

    public void Publish<T>(T message)
    {
        // A plain Subject keeps no history, so anything published before a handler subscribes is
        // lost.
        GetSubject<T>().OnNext(message);
    }

    private Subject<T> GetSubject<T>()
    {
        var type = typeof(T);
        if (!subjects.TryGetValue(type, out var subject))
        {
            subject = new Subject<T>();
            subjects[type] = subject;
        }

        // The cast holds because each subject is stored under its own type.
        return (Subject<T>)subject;
    }
}
