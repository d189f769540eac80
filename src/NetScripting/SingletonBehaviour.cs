namespace NetScripting
{
    /// <summary>
    /// Holds the one shared instance of T, created on first use
    /// </summary>
    public static class SingletonBehaviour<T> where T : new()
    {
        public static T Instance { get; } = new T();
    }
}
