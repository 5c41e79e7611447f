/*
 * An ordered list of items reached by position, with appending, inserting and removing.
 */
namespace LastUtility.Interfaces {
    public interface IPlaylist<T> {
        int Length { get; }
        T Get(int index);
        void Add(T item);
        void Insert(int index, T item);
        void RemoveAt(int index);
    }
}
