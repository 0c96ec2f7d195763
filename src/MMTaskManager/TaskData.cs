using System;

namespace MMTaskManager
{
    /// <summary>
    /// Container class for database of processes in the system
    /// </summary>
    class TaskData : IComparable
    {
        public uint ProcessId = 0;
        public uint ParentProcessId = 0;
        public string ExeName = string.Empty;
        public int ThreadCount = 0;
        public int BasePriority = 0;
        public int StackBase = 0;//main thread stack base in bytes
        public int StackSize = 0;//main thread stack size in bytes
        public int StackTop = 0;//main thread stack top
        public int HeapCount = 0;
        public int HeapSize = 0;
        public int ModuleCount = 0;
        public int ModuleSize = 0;
        public int WindowCount = 0;
        public int MemoryBase = 0;
        public int MemoryUsage = 0;
        public UInt64 KernelTime = 0;
        public UInt64 UserTime = 0;

        /// <summary>
        /// Orders by ProcessId only, so a sorted list runs in ascending id order. obj must be a
        /// non-null TaskData, since the cast result is used without a check.
        /// </summary>
        public int CompareTo(object obj)
        {
            var other = obj as TaskData;
            if (ProcessId > other.ProcessId) return 1;
            if (ProcessId < other.ProcessId) return -1;
            return 0;
        }
    }
}
