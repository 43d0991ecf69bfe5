namespace PelbeVan.Core.Games;

/// <summary>Outcome of restoring a process after eco mode.</summary>
public enum EcoRestore { Restored, Gone, Failed }

/// <summary>What a session lever acts on.</summary>
public enum LeverDomain { Pc, Connection }

/// <summary>Outcome of a lever action.</summary>
public enum LeverStatus { Applied, AlreadyInPlace, NotApplicable, Refused, Failed, Removed }
