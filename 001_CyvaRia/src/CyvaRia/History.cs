using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;


namespace CyvaRia
{
  /// <summary>
  /// One entry of a History: the value and when it was last used.
  /// </summary>
  public class HistoryItem<T>
  {
    public T val;
    public DateTime date;
  }

  /// <summary>
  /// A most-recent-first history of values, kept in a file.
  /// </summary>
  public class History<T>
  {
    private List<HistoryItem<T>> items = new List<HistoryItem<T>>();
    private string path;
    private int maxSize = 100;
    // Counts the changes, so that a HistoryWalker sees when the history has changed under it.
    internal int Version;

    /// <summary>
    /// A missing file gives an empty history that will save to path.
    /// </summary>
    public static History<T> Load(string path)
    {
      History<T> history = new History<T>();
      history.path = path;
      if (File.Exists(path))
        using (FileStream stream = File.OpenRead(path))
          history.items = (List<HistoryItem<T>>)new XmlSerializer(typeof(List<HistoryItem<T>>)).Deserialize(stream);
      return history;
    }

    public void Save()
    {
      using (FileStream stream = File.Create(path))
        new XmlSerializer(typeof(List<HistoryItem<T>>)).Serialize(stream, items);
    }

    /// <summary>
    /// Newest first.
    /// </summary>
    public IEnumerable<HistoryItem<T>> Items
    {
      get { return items; }
    }

    public int Size
    {
      get { return items.Count; }
    }

    /// <summary>
    /// The oldest entries past it are dropped.
    /// </summary>
    public int MaxSize
    {
      get { return maxSize; }
      set
      {
        maxSize = value;
        if (items.Count > maxSize)
        {
          items.RemoveRange(Math.Max(0, maxSize), items.Count - Math.Max(0, maxSize));
          Version++;
        }
      }
    }

    /// <summary>
    /// Puts the value in the newest place; a value already there is moved.
    /// </summary>
    public void Add(T value)
    {
      Remove(value);
      items.Insert(0, new HistoryItem<T> { val = value, date = DateTime.Now });
      MaxSize = maxSize;
    }

    /// <summary>
    /// Marks a value that is there as used now, which moves it to the newest place.
    /// </summary>
    public void Touch(T value)
    {
      if (items.Exists(i => EqualityComparer<T>.Default.Equals(i.val, value)))
        Add(value);
    }

    public void Remove(T value)
    {
      items.RemoveAll(i => EqualityComparer<T>.Default.Equals(i.val, value));
      Version++;
    }

    public void Clear()
    {
      items.Clear();
      Version++;
    }

    internal T this[int index]
    {
      get { return items[index].val; }
    }
  }

  /// <summary>
  /// Steps through a History. It starts past the newest entry, so that the first MoveToOlder
  /// gives the newest, and starts there again whenever the history changes.
  /// </summary>
  public class HistoryWalker<T>
  {
    private readonly History<T> history;
    private int position = -1;
    private int version;

    public HistoryWalker(History<T> history)
    {
      this.history = history;
      version = history.Version;
    }

    private int Position
    {
      get
      {
        if (version != history.Version)
        {
          version = history.Version;
          position = -1;
        }
        return position;
      }
    }

    public bool MoveToOlder()
    {
      if (CurrentIsTheOldest) return false;
      position = Position + 1;
      return true;
    }

    public bool MoveToNewer()
    {
      if (CurrentIsTheNewest) return false;
      position = Position - 1;
      return true;
    }

    public T Current
    {
      get { return Position < 0 ? default(T) : history[Position]; }
    }

    public bool CurrentIsTheOldest
    {
      get { return Position >= history.Size - 1; }
    }

    public bool CurrentIsTheNewest
    {
      get { return Position <= 0; }
    }
  }
}
