namespace CalneRel.Core.Readiness;

/// <summary>The section a readiness step is shown in (RdyGroupRequired / RdyGroupOperate / RdyGroupSpecimen).</summary>
public enum ReadinessGroup
{
    Required,
    Operate,
    Specimen,
}
