/*
 * Keeps at most capacity entries and evicts the least recently used one when a new key would
 * exceed that limit. A dictionary maps each key to its node in a linked list ordered from most to
 * least recently used. This makes lookup, move-to-front and eviction from the tail constant-time.
 * TryGet and Set move the touched node to the front, while ContainsKey leaves the order unchanged.
 * No locking is done, so concurrent use needs outside synchronization.
 */
namespace Sydario.Memory.Cache;

/// <summary>
/// LRU (Least Recently Used) 缓存实现
/// </summary>
/// <typeparam name="TKey">键类型</typeparam>
/// <typeparam name="TValue">值类型</typeparam>
public class LRUCache<TKey, TValue> 
    where TKey : notnull
    where TValue : class
{
    private readonly int _capacity;
    /// <summary>
    /// Each value is the same node object stored in _accessOrder, so a node can be unlinked without
    /// searching the list. Both collections must always hold the same set of keys.
    /// </summary>
    private readonly Dictionary<TKey, LinkedListNode<KeyValuePair<TKey, TValue>>> _cache;
    /// <summary>
    /// The head is the most recently used entry and the tail is the next eviction candidate.
    /// </summary>
    private readonly LinkedList<KeyValuePair<TKey, TValue>> _accessOrder;

    /// <summary>
    /// 初始化LRU缓存
    /// </summary>
    /// <param name="capacity">缓存容量</param>
    public LRUCache(int capacity)
    {
        // Rejecting zero or negative capacity guarantees the list is non-empty whenever eviction
        // is triggered.
        if (capacity <= 0)
        {
            throw new ArgumentException("Capacity must be greater than 0", nameof(capacity));
        }

        _capacity = capacity;
        // Presized to capacity, since the count never exceeds it.
        _cache = new Dictionary<TKey, LinkedListNode<KeyValuePair<TKey, TValue>>>(capacity);
        _accessOrder = new LinkedList<KeyValuePair<TKey, TValue>>();
    }

    /// <summary>
    /// 获取缓存项
    /// </summary>
    /// <param name="key">键</param>
    /// <param name="value">返回的值</param>
    /// <returns>是否找到</returns>
    public bool TryGet(TKey key, out TValue? value)
    {
        value = null;
        
        if (!_cache.TryGetValue(key, out var node))
        {
            return false;
        }

        // 移动到最前面（最近使用）
        _accessOrder.Remove(node);
        // The same node is relinked rather than replaced, so the dictionary entry stays valid.
        _accessOrder.AddFirst(node);
        
        value = node.Value.Value;
        return true;
    }

    /// <summary>
    /// 添加或更新缓存项
    /// </summary>
    /// <param name="key">键</param>
    /// <param name="value">值</param>
    public void Set(TKey key, TValue value)
    {
        if (_cache.TryGetValue(key, out var existingNode))
        {
            // 更新现有项
            existingNode.Value = new KeyValuePair<TKey, TValue>(key, value);
            // The node's pair is replaced in place, so the dictionary still points to it. Updating
            // an existing key never evicts.
            _accessOrder.Remove(existingNode);
            _accessOrder.AddFirst(existingNode);
        }
        else
        {
            // 添加新项
            if (_cache.Count >= _capacity)
            {
                // 移除最少使用的项（最后一个）
                var lastNode = _accessOrder.Last;
                if (lastNode != null)
                {
                    // The evicted key is read from the tail node itself. With capacity 2: Set A,
                    // then Set B, then TryGet A gives order A,B; a following Set C evicts B and
                    // leaves C,A.
                    _cache.Remove(lastNode.Value.Key);
                    _accessOrder.RemoveLast();
                }
            }

            // Created as a standalone node so the same instance can be stored in the dictionary
            // and linked into the list.
            var newNode = new LinkedListNode<KeyValuePair<TKey, TValue>>(new KeyValuePair<TKey, TValue>(key, value));
            _cache[key] = newNode;
            _accessOrder.AddFirst(newNode);
        }
    }

    /// <summary>
    /// 移除缓存项
    /// </summary>
    /// <param name="key">键</param>
    /// <returns>是否成功移除</returns>
    public bool Remove(TKey key)
    {
        if (!_cache.TryGetValue(key, out var node))
        {
            return false;
        }

        _cache.Remove(key);
        // Both structures are updated together to keep their key sets identical.
        _accessOrder.Remove(node);
        return true;
    }

    /// <summary>
    /// 清空缓存
    /// </summary>
    public void Clear()
    {
        _cache.Clear();
        _accessOrder.Clear();
    }

    /// <summary>
    /// 获取缓存项数量
    /// </summary>
    public int Count => _cache.Count;

    /// <summary>
    /// 获取缓存容量
    /// </summary>
    public int Capacity => _capacity;

    /// <summary>
    /// 检查是否包含指定键
    /// </summary>
    /// <param name="key">键</param>
    /// <returns>是否包含</returns>
    public bool ContainsKey(TKey key) => _cache.ContainsKey(key);

    /// <summary>
    /// 获取所有键
    /// </summary>
    /// <returns>键集合</returns>
    public IEnumerable<TKey> GetKeys() => _cache.Keys.ToList();

    /// <summary>
    /// 获取所有值
    /// </summary>
    /// <returns>值集合</returns>
    public IEnumerable<TValue> GetValues() => _cache.Values.Select(node => node.Value.Value).ToList();

    /// <summary>
    /// 获取访问顺序（从最近使用到最少使用）
    /// </summary>
    /// <returns>按访问顺序排列的键值对集合</returns>
    public IEnumerable<KeyValuePair<TKey, TValue>> GetAccessOrder() => _accessOrder.ToList();

}
