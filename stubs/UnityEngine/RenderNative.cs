// Stand-in for the Unity engine: native arrays on real memory, and jobs run on worker threads.
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace Unity.Collections
{
    public enum Allocator { Temp, TempJob, Persistent }
    public enum NativeArrayOptions { UninitializedMemory, ClearMemory }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Parameter)]
    public sealed class ReadOnlyAttribute : Attribute { }

    // Shared by the copies of one array, so a second Dispose is caught instead of freeing twice.
    internal sealed class NativeLife { internal bool Gone; internal object Keep; }

    // Temp memory is pinned managed memory the collector frees, as the engine frees Temp at the end
    // of the frame or job; TempJob and Persistent are unmanaged and live until Dispose. Views keep
    // the memory they point into alive through m_Life.
    public unsafe partial struct NativeArray<T> : IDisposable where T : struct
    {
        void* m_Buffer;
        int m_Length;
        NativeLife m_Life;
        bool m_Owned;

        public NativeArray(int length, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory)
        {
            if (length < 0) throw new ArgumentOutOfRangeException(nameof(length));
            if (RuntimeHelpers.IsReferenceOrContainsReferences<T>()) throw new InvalidOperationException($"{typeof(T)} used in NativeArray must be unmanaged");
            nuint bytes = (nuint)Math.Max(1, length * Unsafe.SizeOf<T>());
            m_Life = new NativeLife();
            if (allocator == Allocator.Temp)
            {
                var b = GC.AllocateArray<byte>((int)bytes, pinned: true);
                m_Life.Keep = b;
                m_Buffer = Unsafe.AsPointer(ref b[0]);
            }
            else
            {
                m_Buffer = NativeMemory.AlignedAlloc(bytes, 16);
                if (options == NativeArrayOptions.ClearMemory) NativeMemory.Clear(m_Buffer, bytes);
            }
            m_Length = length;
            m_Owned = true;
        }

        public NativeArray(T[] array, Allocator allocator) : this(array.Length, allocator, NativeArrayOptions.UninitializedMemory) => CopyFrom(array);

        // A view into memory owned elsewhere (mesh data, a readback); it keeps that memory alive.
        internal static NativeArray<T> View(byte[] pinned, int length)
        {
            if (pinned.Length == 0) pinned = GC.AllocateArray<byte>(1, pinned: true);
            return new NativeArray<T> { m_Buffer = Unsafe.AsPointer(ref pinned[0]), m_Length = length, m_Life = new NativeLife { Keep = pinned } };
        }

        public bool IsCreated => m_Buffer != null;
        public int Length => m_Length;

        public T this[int index]
        {
            get { Check(index); T v = Unsafe.Add(ref Unsafe.AsRef<T>(m_Buffer), index); GC.KeepAlive(m_Life); return v; }
            set { Check(index); Unsafe.Add(ref Unsafe.AsRef<T>(m_Buffer), index) = value; GC.KeepAlive(m_Life); }
        }

        void Check(int index)
        {
            if ((uint)index >= (uint)m_Length) throw new IndexOutOfRangeException($"Index {index} is out of range of '{m_Length}' Length.");
            if (m_Life == null || m_Life.Gone) throw new ObjectDisposedException("NativeArray", "The NativeArray has been deallocated");
        }

        internal Span<T> Span => m_Length == 0 ? default : new Span<T>(m_Buffer, m_Length);

        public void CopyFrom(T[] array)
        {
            if (array.Length != m_Length) throw new ArgumentException($"source and destination length must be the same ({array.Length} vs {m_Length})");
            array.AsSpan().CopyTo(Span);
            GC.KeepAlive(m_Life);
        }

        public T[] ToArray() { T[] r = Span.ToArray(); GC.KeepAlive(m_Life); return r; }

        public void Dispose()
        {
            if (!m_Owned) throw new InvalidOperationException("The NativeArray can not be Disposed because it was not allocated with a valid allocator.");
            if (m_Life == null || m_Life.Gone) throw new ObjectDisposedException("NativeArray", "The NativeArray has already been disposed");
            m_Life.Gone = true;
            if (m_Life.Keep == null) NativeMemory.AlignedFree(m_Buffer);
            m_Life.Keep = null;
            m_Buffer = null;
        }
    }
}

namespace Unity.Jobs
{
    public interface IJob { void Execute(); }

    // Scheduled jobs run on the thread pool after their dependency; Complete waits for them.
    public partial struct JobHandle
    {
        internal Task m_task;
        public bool IsCompleted => m_task == null || m_task.IsCompleted;
        public void Complete() => m_task?.Wait();
    }

    public static partial class IJobExtensions
    {
        public static JobHandle Schedule<T>(this T jobData, JobHandle dependsOn = default) where T : struct, IJob
        {
            Action run = () => { try { jobData.Execute(); } catch (Exception e) { UnityEngine.Debug.LogException(e); } };
            return new JobHandle { m_task = dependsOn.m_task == null ? Task.Run(run) : dependsOn.m_task.ContinueWith(_ => run(), TaskScheduler.Default) };
        }
    }
}
