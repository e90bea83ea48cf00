namespace PrileNix.Contracts.Updates;

/// <summary>What the update agent is asked to do. Discard removes the trial; DiscardPackage drops the uploaded package.</summary>
public enum UpdateAction
{
    Check, StartTrial, UpdateProduction, RemoveTrial, DiscardPackage,
    Upload = Check, Update = UpdateProduction, Install = UpdateProduction, Discard = RemoveTrial
}

public enum UpdateJobStatus { Running, Succeeded, Problems, Failed, Interrupted, Working = Running }
