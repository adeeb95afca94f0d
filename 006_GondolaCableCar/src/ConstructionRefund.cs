/*
 * Resumes a construction site's refund from whatever phase it last reached. A Prepared refund must
 * pass the durability and return checks, publish its returns and be saved as Delivered; from there
 * each call releases returns, removes owned blocks and saves Complete. Any failed check or save
 * returns false and leaves the phase as last saved.
 */
using System;

namespace GondolaCableCar;

internal static class ConstructionRefund
{
    internal static bool Resume(string siteId, Func<string,ConstructionSiteState?> read,
        Func<ConstructionSiteState,long,bool> save, IConstructionRefundEffects effects)
    {
        ConstructionSiteState? state=read(siteId);
        ConstructionRefundState? refund;
        if(!ConstructionSiteRegistry.ValidSite(state) || (refund=state!.Refund)==null) return false;
        long revision;
        if(refund.Phase==ConstructionRefundPhase.Prepared) {
            if(!effects.PreparedIsDurable(state)||!effects.PublishReturns(state)||
                !effects.ReturnsAreSaved(state)) return false;
            // The revision is read before AdvanceRefund so save receives the revision the state
            // had when it was loaded.
            revision=state.Revision;
            if(!state.AdvanceRefund(ConstructionRefundPhase.Delivered)||!save(state,revision))return false;
        }
        if(!effects.DeliveredIsDurable(state)) return false;
        effects.ReleaseReturns(state);
        if(!effects.RemoveOwnedBlocks(state)||!effects.OwnedBlocksAreGone(state)) return false;
        // An already Complete refund still reruns the durability check, release and block removal,
        // then returns true without saving again.
        if(state.Refund!.Phase==ConstructionRefundPhase.Complete) return true;
        revision=state.Revision;
        return state.AdvanceRefund(ConstructionRefundPhase.Complete)&&save(state,revision);
    }
}
