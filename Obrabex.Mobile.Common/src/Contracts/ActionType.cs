namespace Obrabex.Mobile.Common.Contracts
{
  /// <summary>How an alert button is shown.</summary>
  public enum ActionType
  {
    Default = 0,
    Positive = Default,
    Cancel = 1,
    Destructive = 2,
    Destruct = Destructive
  }
}
