namespace PrileNix.Contracts.Updates;

/// <summary>What the update agent is asked to do. Discard removes the trial; DiscardPackage drops the uploaded package.</summary>
public enum UpdateAction { Check, StartTrial, UpdateProduction, Discard, DiscardPackage }

public enum UpdateJobStatus { Running, Succeeded, Problems, Failed, Interrupted }
