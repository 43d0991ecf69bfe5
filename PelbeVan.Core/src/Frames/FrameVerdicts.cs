namespace PelbeVan.Core.Frames;

/// <summary>What limits the game.</summary>
public enum GameLimit { Unknown, Gpu, CpuOrGame, Connection }

/// <summary>Throttling seen during a measurement.</summary>
public enum ThrottleVerdict { Unknown, Ok, Dips, Sustained }

/// <summary>Result of comparing frame measurements.</summary>
public enum Verdict { Baseline, Gain, NoChange, Worse, TooShort, NotMeasured }
