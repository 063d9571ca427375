/*
 * Pools byte arrays in power-of-two sizes from 512 bytes to 2,097,152 bytes, with one free set per
 * size, so large buffers are reused instead of reallocated. Allocate rounds the request up, takes
 * a free array or creates one, and records it as borrowed with a tag. Release checks that the
 * array was borrowed and returns it to the free set for its size. Borrowing, tags and free sets
 * each have their own lock, and the active byte count is updated with interlocked adds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;


namespace Common.Buffering
{

   //
   // R4225-93 Buffer pool to amortize memory allocation costs for large data blocks.
   //
   // BufferPool.Instance.Allocate(length);
   // BufferPool.Instance.Release(buffer);
   //
   // The sending of notifications greatly increases memory usage in the large object heap;
   // this is particularly so when there are many clients connected and there are
   // high volume / broad reaching notifications (such as 'urls', etc).
   //

   public sealed class BufferPool
   {
      public static readonly BufferPool Instance = new BufferPool();
      public const int MinimumExponent = 8;
      /// <summary>
      /// Because ComputeBufferSize uses 2 &lt;&lt; exponent, exponents 8 to 20 give sizes from 512
      /// to 2,097,152 bytes.
      /// </summary>
      public const int MaximumExponent = 20; // 2M

      /// <summary>
      /// Total length of the arrays currently borrowed, not counting idle pooled ones.
      /// </summary>
      private int _bytesinuse;
      private Dictionary<int, BufferEntry> _entries; // [bufferlength] = BE
      // buffer debug info:
      private Dictionary<byte[], string> _tags = new Dictionary<byte[], string>();
      /// <summary>
      /// Arrays currently handed out. Checking this set catches a second allocation of the same
      /// array and the release of an array that was never borrowed.
      /// </summary>
      private readonly HashSet<byte[]> _borrowed = new HashSet<byte[]>();

      private object Lock
      {
         get;
      }

      private BufferPool()
      {
         Lock = new object();
         _entries = new Dictionary<int, BufferEntry>();
      }

      public override string ToString() =>
         GetType().Name;

      /// <summary>
      /// Calls to this method are compiled away unless VERBOSE is defined.
      /// </summary>
      [Conditional("VERBOSE")]
      private void Trace(string message) =>
         Log.Create(LogSeverity.network)
            .WithHeader(@"[{0,-30}] {1}", this, message)
            .Submit();

      /// <summary>
      /// Throws ApplicationException with the given message, or a default one, when the condition
      /// is false.
      /// </summary>
      private static void Check(bool condition, string message = null)
      {
         if (false == condition)
         {
            throw new ApplicationException(message ?? @"E4227-02: buffer-pool check error.");
         }
      }

      /// <summary>
      /// Idle pooled bytes plus borrowed bytes.
      /// </summary>
      public int BytesUsed =>
         GetBytesUsed();
      public int BytesActive =>
         _bytesinuse;
      public IEnumerable<string> Tags
      {
         get
         {
            lock (_tags)
            {
               // Returns a copy, so callers can enumerate it without holding the lock.
               return _tags.Values.ToList();
            }
         }
      }

      public byte[] Allocate(long bytesrequired, string tag = null)
      {
         // A request for 1000 bytes rounds up to 1024 and returns an array of that length, so
         // callers may receive more bytes than they asked for.
         byte[] buffer = GetEntry(ComputeBufferSize(bytesrequired)).Allocate();
         Interlocked.Add(ref _bytesinuse, buffer.Length);
         lock (_tags)
         {
            _tags[buffer] = tag ?? @"#" + buffer.GetHashCode().ToString(@"X8");
         }
         lock (_borrowed)
         {
            // A false Add means the array is already recorded as borrowed, and the check throws.
            Check(_borrowed.Add(buffer), @"R4054-06: attempt to reuse a borrowed block.");
         }
         return buffer;
      }

      public void Release(byte[] buffer)
      {
         // A null buffer is ignored.
         if (null != buffer)
         {
            bool success;
            lock (_borrowed)
            {
               success = _borrowed.Remove(buffer);
            }
            if (success)
            {
               // The counter and tag are updated only when the size entry actually adds the array
               // to its free set.
               if (GetEntry(buffer.Length).Release(buffer))
               {
                  Interlocked.Add(ref _bytesinuse, -buffer.Length);
                  lock (_tags)
                  {
                     _tags.Remove(buffer);
                  }
               }
            }
            else
            {
               // Releasing an array that is not borrowed throws, and this includes a second
               // release of the same array.
               Check(false, @"R4052-21: attempt to release an unborrowed block (" + buffer.GetHashCode().ToString("X") + @").");
            }
         }
      }

      public bool IsBorrowed(byte[] buffer)
      {
         lock (_borrowed)
         {
            return _borrowed.Contains(buffer);
         }
      }

      private int ComputeBufferSize(long bytesrequired)
      {
         int size = 0;
         // Walks the sizes 512, 1024 and so on up to 2,097,152, stopping at the first that fits.
         // Requests of zero or less get 512. Anything above 2,097,152 leaves size at zero and
         // throws.
         for (int exp = MinimumExponent; exp <= MaximumExponent; exp++)
         {
            size = 2 << exp;
            if (bytesrequired <= size)
            {
               break;
            }
            size = 0;
         }
         if (0 == size)
         {
            throw new NotSupportedException(@"E3977-01: buffer pool request for " + bytesrequired + @" exceeded the maximum allowable buffer size.");
         }
         return size;
      }

      /// <summary>
      /// Creates the entry for a size on its first use, with lookups serialized on the dictionary.
      /// </summary>
      private BufferEntry GetEntry(int buffersize)
      {
         BufferEntry be;
         lock (_entries)
         {
            if (!_entries.TryGetValue(buffersize, out be))
            {
               be = new BufferEntry(buffersize);
               _entries.Add(buffersize, be);
            }
         }
         return be;
      }

      private int GetBytesUsed()
      {
         int size;
         lock (_entries)
         {
            // Each entry contributes its size times the number of idle arrays it holds.
            size = _entries.Values.Sum(e => e.Size * e.Buffers.Count) + _bytesinuse;
         }
         return size;
      }

      /// <summary>
      /// Free arrays of one exact size. An array sits here only while it is not borrowed.
      /// </summary>
      private class BufferEntry
      {
         public int Size
         {
            get;
         }
         public HashSet<byte[]> Buffers
         {
            get;
         }

         public BufferEntry(int size)
         {
            Size = size;
            Buffers = new HashSet<byte[]>();
         }

         public byte[] Allocate()
         {
            byte[] buffer;
            lock (Buffers)
            {
               // Takes any free array. The shown code does not clear what a previous borrower left
               // in it.
               buffer = Buffers.FirstOrDefault();
               if (null != buffer)
               {
                  Buffers.Remove(buffer);
               }
               else
               {
                  buffer = new byte[Size];
               }
            }
            return buffer;
         }

         public bool Release(byte[] buffer)
         {
            // An array whose length differs from this entry's size fails the check and throws.
            Check(buffer.Length == Size);
            bool freed = false;
            lock (Buffers)
            {
               // Add returns false when the array is already in the free set.
               freed = Buffers.Add(buffer);
            }
            return freed;
         }
      }
   }
}
