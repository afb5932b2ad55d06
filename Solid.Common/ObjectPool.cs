/*
 * Keeps reusable objects in a thread-safe bag. GetObject takes any pooled item, or creates one
 * with the generator when the bag is empty. PutObject adds an item back with no size limit or
 * duplicate check.
 */
using System;
using System.Collections.Concurrent;

namespace Solid.Common
{
    public class ObjectPool<T>
    {
        private readonly ConcurrentBag<T> objects;
        private readonly Func<T> objectGenerator;

        public ObjectPool(Func<T> objectGenerator)
        {
            objects = new ConcurrentBag<T>();
            this.objectGenerator = objectGenerator ?? throw new ArgumentNullException("objectGenerator");
        }

        public T GetObject()
        {
            if (objects.TryTake(out T item))
            {
                return item;
            }

            return objectGenerator();
        }

        public void PutObject(T item)
        {
            objects.Add(item);
        }
    }
}
