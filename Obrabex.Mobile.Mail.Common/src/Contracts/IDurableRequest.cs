/*
 * Extends a durable request token with its payload, raw or converted through DataAs.
 */
namespace Obrabex.Mobile.Mail.Common.Contracts
{
    public interface IDurableRequest : IDurableRequestToken
    {
        object Data { get; }
        T DataAs<T>();
    }
}
