namespace TorlaVo.Core.Model.DesignIntent;

/// <summary>A proposed category for a critical net.</summary>
public enum CriticalNetCategory { Clock, Reset, HighSpeed, SafetyCritical, Power, Analog }
