// Stand-in for the host's API (Revit): a plain replacement so that MelteLor compiles and runs off the host.
namespace Autodesk.Revit.DB.Plumbing
{
    public enum PipeSystemType
    {
        UndefinedSystemType, SupplyHydronic, ReturnHydronic, DomesticHotWater, DomesticColdWater, Sanitary, Vent, Storm,
        FireProtectWet, FireProtectDry, FireProtectPreaction, FireProtectOther, OtherPipe, Fitting, Global
    }
}
