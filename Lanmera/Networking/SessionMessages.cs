/*
 * Defines the string keys that name each kind of session message, and the integer codes for a
 * slot's presence and a session's phase.
 */
namespace Lanmera.Networking
{
	public static class SessionMessageNames
	{
		/// <summary>
		/// Each key ends in a version suffix, so changing a suffix produces a different key string.
		/// </summary>
		public const string Command = "lanmera/game-command/v2";
		public const string Result = "lanmera/game-result/v2";
		public const string ReplicationReady = "lanmera/replication-ready/v10";
		public const string ReplicationManifest = "lanmera/replication-manifest/v10";
		public const string ReplicationBaseline = "lanmera/replication-baseline/v10";
		public const string ReplicationDelta = "lanmera/replication-delta/v10";
		public const string ReplicationMotion = "lanmera/replication-motion/v10";
		public const string ReplicationControl = "lanmera/replication-control/v10";
		public const string ChiefInput = "lanmera/chief-input/v5";
		public const string Swing = "lanmera/chief-swing/v2";
		public const string MatchStart = "lanmera/match-start/v1";
		public const string Briefing = "lanmera/briefing-delivered/v1";
		public const string Event = "lanmera/game-event/v1";
	}

	public enum SlotPresence : int
	{
		Empty = 0,
		Human = 1,
		Disconnected = 2,
		/// <summary>
		/// BotIdle shares the value 2 with Disconnected, so the two compare equal and cannot be
		/// told apart once stored.
		/// </summary>
		BotIdle = 2
	}

	public enum SessionPhase : int
	{
		Empty = 0,
		Lobby = 1,
		Countdown = 2,
		Active = 3,
		ActiveDegraded = 4,
		/// <summary>
		/// BotIdle shares the value 4 with ActiveDegraded, so at runtime they are the same phase
		/// value.
		/// </summary>
		BotIdle = 4,
		ReconnectGrace = 5
	}
}
