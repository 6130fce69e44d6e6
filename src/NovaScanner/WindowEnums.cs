/*
 * Enumerations for orb display states and a three-step threat level.
 */
namespace Bralaria;

public enum OrbState { Idle, Scanning, Thinking, Success, Threat }

internal enum ThreatLevel { Info, Medium, High }
