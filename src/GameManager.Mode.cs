/*
 * Declares the game modes and keeps the first GameManager to wake as Instance.
 */
using FishNet.Object;

public partial class GameManager : NetworkBehaviour
{
	public enum GameMode
	{
		Multiplayer,
		PracticeClassic,
		PracticeFlags,
		PracticeGauntlet,
		Juggernaut,
		BattleRoyale,
		GauntletBattle,
		MissileCommand,
		CircuitRace
	}

	private void Awake()
	{
		if (Instance != null)
		{
			// Removes the whole GameObject, not just this component, when an Instance already
			// exists.
			Destroy(gameObject);
		}
		else
		{
			Instance = this;
		}
	}
}
