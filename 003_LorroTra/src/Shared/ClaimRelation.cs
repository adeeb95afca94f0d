/*
 * Names a relation to a claim; the implicit values run from Foreign at 0 to Owner at 3.
 */
namespace LorroTra.Shared;

public enum ClaimRelation { Foreign, Member, Manager, Owner }
