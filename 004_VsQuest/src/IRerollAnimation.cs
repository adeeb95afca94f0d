/*
 * Reroll animation identified by Id: initialized with item ids, names, codes and a result item,
 * stepped by Update, then queried for the current item and its progress.
 */
namespace VsQuest
{
    public interface IRerollAnimation
    {
        string Id { get; }
        void Initialize(string[] itemIds, string[] itemNames, string[] itemCodes, string resultItemId, string resultItemName, string resultItemCode);
        void Update(float deltaTime);
        string GetCurrentItemId();
        string GetCurrentItemName();
        string GetCurrentItemCode();
        bool IsComplete { get; }
        float Progress { get; }
        float SpinSpeed { get; }
    }
}
