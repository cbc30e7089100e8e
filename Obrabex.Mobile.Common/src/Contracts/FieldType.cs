namespace Obrabex.Mobile.Common.Contracts
{
  /// <summary>What a text field takes; a secret is masked.</summary>
  public enum FieldType
  {
    Text = 0,
    Secret = 1,
    Password = Secret
  }
}
