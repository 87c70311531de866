namespace ReportConvertPluginPro.Services;

/// <summary>
/// 转换模式
/// </summary>
public enum ConvertMode
{
    /// <summary>全平面视图直接转换</summary>
    Plain = 0,

    /// <summary>仅转换工作区域内</summary>
    WorkArea = 1,

    /// <summary>排除工作区域</summary>
    WorkAreaExclusion = 2,
}

/// <summary>
/// 工作区域来源类型
/// </summary>
public enum WorkAreaSourceType
{
    /// <summary>基于当前平面视图的「视图范围」</summary>
    ViewRange = 0,

    /// <summary>基于项目中的「范围框」元素</summary>
    ScopeBox = 1,

    /// <summary>基于平面视图中的「填充区域」</summary>
    FilledRegion = 2,
}
