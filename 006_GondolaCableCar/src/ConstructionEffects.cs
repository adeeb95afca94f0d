namespace GondolaCableCar;

/// <summary>
/// The world effects of completing a site (ConstructionCompletion): each is checked, applied only
/// when missing and checked again.
/// </summary>
internal interface IConstructionCompletionEffects
{
    bool CanContinue(ConstructionSiteState state);
    bool HasInstalledBlocks(ConstructionSiteState state);
    bool InstallBlocks(ConstructionSiteState state);
    bool HasRegisteredRoute(ConstructionSiteState state);
    bool RegisterRoute(ConstructionSiteState state);
    bool ConfirmOwnershipTransfer(ConstructionSiteState state);
}

/// <summary>The world effects of refunding a finished site, in the order ConstructionRefund runs them.</summary>
internal interface IConstructionRefundEffects
{
    bool PreparedIsDurable(ConstructionSiteState site);
    bool PublishReturns(ConstructionSiteState site);
    bool ReturnsAreSaved(ConstructionSiteState site);
    bool DeliveredIsDurable(ConstructionSiteState site);
    void ReleaseReturns(ConstructionSiteState site);
    bool RemoveOwnedBlocks(ConstructionSiteState site);
    bool OwnedBlocksAreGone(ConstructionSiteState site);
}
