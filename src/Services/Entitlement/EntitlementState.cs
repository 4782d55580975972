namespace JallaRel.Services.Entitlement
{
    public enum EntitlementState
    {
        Unknown,
        SignedOut,
        NotEntitled,
        Entitled,
    }
}
