/*
 * Typed publish/subscribe contract; Subscribe returns an IDisposable handle for each registered
 * handler.
 */
using System;

public interface IGameEventBus {
	IDisposable Subscribe<T>(Action<T> handler);
	void Publish<T>(T message);
}
