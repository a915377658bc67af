// Stand-in for Unity.Jobs, Unity.Collections and Unity.Mathematics, written from the plug-in's calls. Jobs run at
// once on the calling thread, so every handle is complete.
using System;

namespace Unity.Jobs
{
    public partial struct JobHandle
    {
        /// <summary>
        /// This is always true here, because jobs run at once. A Unity.Jobs handle reports false
        /// until its scheduled job has finished.
        /// </summary>
        public bool IsCompleted => true;

        public void Complete()
        {
        }
    }

    public interface IJob
    {
        void Execute();
    }

    public static partial class IJobExtensions
    {
        public static void Run<T>(this T jobData) where T : struct, IJob
        {
            jobData.Execute();
        }
    }
}

namespace Unity.Collections
{
    public enum Allocator
    {
        Temp,
        TempJob
    }

    public partial struct NativeArray<T> : IDisposable
    {
        private T[] m_buffer;

        public NativeArray(int length, Allocator allocator)
        {
            m_buffer = new T[length];
        }

        public NativeArray(T[] array, Allocator allocator)
        {
            m_buffer = array;
        }

        public int Length => m_buffer.Length;

        public T this[int index]
        {
            get => m_buffer[index];
            set => m_buffer[index] = value;
        }

        public void Dispose()
        {
            m_buffer = null;
        }
    }
}

namespace Unity.Mathematics
{
    public partial struct float3
    {
        public float x;
        public float y;
        public float z;

        public float3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static float3 operator -(float3 a, float3 b)
        {
            return new float3(a.x - b.x, a.y - b.y, a.z - b.z);
        }
    }

    public static partial class math
    {
        public static float length(float3 x)
        {
            return (float)Math.Sqrt(x.x * x.x + x.y * x.y + x.z * x.z);
        }
    }
}
