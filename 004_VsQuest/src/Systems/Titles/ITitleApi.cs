using System.Collections.Generic;
using Vintagestory.API.Server;

namespace VsQuest.Systems.Titles;

/// <summary>
/// 칭호 시스템의 공개 API.
/// </summary>
public interface ITitleApi
{
    // ──── 조회 ────

    /// <summary>
    /// 착용 중인 칭호 ID.
    /// </summary>
    string GetEquippedTitleId(IServerPlayer player);

    /// <summary>
    /// Overload keyed by the player UID string, for callers that hold no IServerPlayer.
    /// </summary>
    string GetEquippedTitleId(string playerUid);

    /// <summary>
    /// 칭호 ID로 원본 칭호 텍스트를 조회한다.
    /// </summary>
    string GetTitleText(string titleId);

    /// <summary>
    /// 플레이어가 착용 중인 칭호의 원본 텍스트.
    /// </summary>
    string GetEquippedTitleText(IServerPlayer player);

    /// <summary>
    /// 칭호 ID로 색상 hex 코드를 조회한다.
    /// </summary>
    string GetTitleColor(string titleId);

    // ──── 변경 ────

    /// <summary>
    /// 칭호를 착용한다.
    /// 성공 여부를 <see langword="bool"/>로 반환.
    /// </summary>
    bool EquipTitle(IServerPlayer player, string titleId);

    // ──── 해금 ────

    /// <summary>
    /// 칭호를 해금한다.
    /// </summary>
    void UnlockTitle(IServerPlayer player, string titleId);

    /// <summary>
    /// 해금 여부를 확인한다.
    /// </summary>
    bool IsUnlocked(IServerPlayer player, string titleId);

    // ──── 카탈로그 ────

    /// <summary>
    /// 전체 칭호 딕셔너리.
    /// </summary>
    IReadOnlyDictionary<string, TitleDef> GetAllTitles();

    /// <summary>
    /// 해금된 칭호 ID 목록.
    /// </summary>
    IReadOnlyCollection<string> GetUnlockedTitleIds(IServerPlayer player);
}
