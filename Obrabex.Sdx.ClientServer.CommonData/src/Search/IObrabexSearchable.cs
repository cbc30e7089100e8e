/*
 * A single member, Search, takes a Clause and returns a bool.
 */
namespace Obrabex.Sdx.ClientServer.CommonData.Search {
    public interface IObrabexSearchable {
        bool Search(Search.Clause c);
    }
}
