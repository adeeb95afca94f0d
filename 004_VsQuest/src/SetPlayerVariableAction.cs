namespace VsQuest;

/// <summary>
/// Same behavior as AddPlayerAttributeAction, registered under the action name
/// "setplayervariable".
/// </summary>
public class SetPlayerVariableAction : AddPlayerAttributeAction
{
    /// <summary>
    /// Only the action name differs; all behavior is inherited.
    /// </summary>
    protected override string ActionName => "setplayervariable";
}
