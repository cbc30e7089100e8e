/*
 * Lets shared code hide the on-screen keyboard.
 */
namespace Obrabex.Mobile.Common.Contracts
{
  public interface IKeyboard
  {
    void Hide();
  }
}
