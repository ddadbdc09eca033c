/*
 * Keeps a resizable array in which Size counts the used elements and Capacity is the backing
 * array's length, which can be larger. Resize copies the kept prefix and fills new slots with
 * fresh T instances or a given value. PushBack appends in place while spare capacity exists and
 * otherwise resizes to exactly one more element. Clear and PopBack only move Size, so old elements
 * stay in the array.
 */
using System;
using System.Linq;

namespace Modest.Executables.Prohver.Utils
{
    public class Vector<T> where T : new()
    {
        /// <summary>
        /// Null until the first Assign, Resize, Reserve or PushBack.
        /// </summary>
        private T[] array;

        public UInt32 Size { get; private set; }

        public Vector()
        {
            this.Size = 0;
        }

        public uint Capacity
        {
            get
            {
                if (array != null)
                {
                    return (uint)array.Length;
                }
                else return 0;
            }
        }

        public void Assign(UInt32 size)
        {
            array = new T[size];

            for (uint i = 0; i < size; i++)
            {
                array[i] = new T();
            }

            this.Size = size;
        }

        public void Assign(UInt32 size, T val)
        {
            array = new T[size];

            for (uint i = 0; i < size; i++)
            {
                array[i] = val;
            }

            this.Size = size;
        }

        public void SetElement(UInt32 pos, T value)
        {
            // Checks against capacity, not Size, so a slot past Size can be written without
            // changing Size.
            if (pos >= array.Length) throw new IndexOutOfRangeException();

            array[pos] = value;
        }

        /// <summary>
        /// Exchanges backing arrays and sizes without copying elements.
        /// </summary>
        public void Swap(ref Vector<T> vec)
        {
            T[] tmpArray = vec.array;
            vec.array = this.array;
            array = tmpArray;

            UInt32 tmpSize = vec.Size;
            vec.Size = this.Size;
            Size = tmpSize;
        }

        public void PushBack(T obj)
        {
            if (array == null || Size == array.Length)
            {
                // Resize keeps the existing elements and writes obj into the one new slot, e.g. a
                // full 3-element array becomes 4 with obj at index 3.
                this.Resize(Size + 1, obj);
            }
            else
            {
                array[Size++] = obj;
            }
        }

        public T PopBack()
        {
            if (Size > 0)
            {
                return array[--Size];
            }

            // An empty vector yields default(T) instead of throwing.
            return default(T);
        }

        public void Resize(UInt32 newSize, T val)
        {
            T[] temp = new T[newSize];
            // Shrinking from 5 to 2 keeps only indices 0 and 1.
            UInt32 currSize = (array != null) ? Math.Min(newSize, Size) : 0;

            for (int i = 0; i < currSize; i++)
            {
                temp[i] = array[i];
            }

            for (UInt32 i = currSize; i < newSize; i++)
            {
                temp[i] = val;
            }

            this.array = temp;
            this.Size = newSize;
        }

        public void Resize(UInt32 newSize)
        {
            T[] temp = new T[newSize];
            UInt32 currSize = (array != null) ? Math.Min(newSize, Size) : 0;

            for (uint i = 0; i < currSize; i++)
            {
                temp[i] = array[i];
            }

            for (uint i = currSize; i < newSize; i++)
            {
                // Each new slot gets its own instance, so nested vectors do not share elements.
                temp[i] = new T();
            }

            this.array = temp;
            this.Size = newSize;
        }

        /// <summary>
        /// Grows capacity only and leaves Size unchanged.
        /// </summary>
        public void Reserve(UInt32 newSize)
        {
            if (Capacity < newSize)
            {
                T[] temp = new T[newSize];

                for (int i = 0; i < Size; i++)
                {
                    temp[i] = array[i];
                }

                array = temp;
            }
        }

        public T GetElement(UInt32 index)
        {
            // Reads the backing array directly, so indices between Size and Capacity return
            // leftover elements.
            return array[index];
        }

        public void Clear()
        {
            Size = 0;
        }
    }
}
