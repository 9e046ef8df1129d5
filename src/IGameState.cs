/*
 * Contract for a named game state with asynchronous enter and exit steps.
 */
using Cysharp.Threading.Tasks;
using UnityEngine;

public interface IGameState {
	string Name { get; }
	UniTask EnterAsync();
	UniTask ExitAsync();
}
