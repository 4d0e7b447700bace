/*
 * Maps a whole file into memory through Win32 calls and reads or writes it as a byte range. A
 * constructor opens the file by path with an access mode and sizes the mapping from the given size
 * or the file's current size. It names the mapping with a new GUID, maps a view, and then closes
 * the file handle, leaving the mapping handle, view address and length as the instance's state.
 * Read and Write copy between managed arrays and the view, either at the Position cursor, which
 * they advance, or at an explicit position, which leaves the cursor alone. Dispose unmaps the view
 * and closes the mapping.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace LanriZo.IO
{
    /// <summary>
    /// CysabexFileStream类（支持多人共享内存映射文件，代码更注重流程化和精简）
    /// 命名空间：LanriZo.IO
    /// </summary>
    public class CysabexFileStream : IDisposable
    {
        /// <summary>
        /// Win32 access rights for CreateFile. The read right is the top bit, so as a signed int it
        /// is written as a negative number.
        /// </summary>
        public const int GENERIC_READ = (-2147483648);

        public const int GENERIC_WRITE = 1073741824;
        public const int GENERIC_EXECUTE = 536870912;
        public const int GENERIC_ALL = 268435456;

        public const int FILE_ATTRIBUTE_NORMAL = 128;
        public const int FILE_FLAG_SEQUENTIAL_SCAN = 134217728;

        //Invalid file handle value
        public const int INVALID_HANDLE_VALUE = -1;

        /// <summary>
        /// Page protection values passed to CreateFileMapping.
        /// </summary>
        public const int PAGE_NOACCESS = 1;
        public const int PAGE_READONLY = 2;
        public const int PAGE_READWRITE = 4;

        /// <summary>
        /// Access values for MapViewOfFile; read and write are combined with | for writable views.
        /// </summary>
        public const int FILE_MAP_COPY = 1;
        public const int FILE_MAP_WRITE = 2;
        public const int FILE_MAP_READ = 4;

        /// <summary>
        /// When given a named object, other processes can open the same mapping under that name.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "CreateFileMapping")]
        public static extern IntPtr CreateFileMapping(
            IntPtr hFile,              // handle to file to map
            IntPtr lpFileMappingAttributes,  // optional security attributes
            uint flProtect,             // protection for mapping object
            uint dwMaximumSizeHigh,      // high-order 32 bits of object size
            uint dwMaximumSizeLow,       // low-order 32 bits of object size
            string lpName              // name of file-mapping object
        );

        /// <summary>
        /// A byte count of zero maps from the offset to the end of the mapping, which SetFiles
        /// relies on to map the whole file.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "MapViewOfFile")]
        public static extern IntPtr MapViewOfFile(
            IntPtr hFileMappingObject, // file-mapping object to map into address space
            uint dwDesiredAccess,   // access mode
            uint dwFileOffsetHigh,  // high-order 32 bits of file offset
            uint dwFileOffsetLow,   // low-order 32 bits of file offset
            IntPtr dwNumberOfBytesToMap  // number of bytes to map 
        );

        [DllImport("kernel32.dll", EntryPoint = "UnmapViewOfFile")]
        public static extern bool UnmapViewOfFile(
            IntPtr lpBaseAddress   // mapped view of file 
        );

        
        [DllImport("kernel32.dll", EntryPoint = "CloseHandle")]
        public static extern bool CloseHandle(
            IntPtr hObject   // handle to object
        );

        [DllImport("kernel32.dll", EntryPoint = "CreateFile")]
        public static extern IntPtr CreateFile(
            string lpFileName,
             // pointer to name of the file
             int dwDesiredAccess,		// access (read-write) mode
            FileShare dwShareMode,	// share mode
       IntPtr securityAttrs,		// address of security descriptor
            FileMode dwCreationDisposition,	// how to create
            int dwFlagsAndAttributes,         // file attributes
            IntPtr hTemplateFile			// handle to file with attributes to copy
        );
              /// <summary>
              /// Returns the low 32 bits of the size; the high part is written through
              /// lpFileSizeHigh only when that pointer is not null.
              /// </summary>
              [DllImport("kernel32.dll", EntryPoint = "GetFileSize")]
        public static extern uint GetFileSize(
            IntPtr hFile, //Handle to the file
            IntPtr lpFileSizeHigh // High-order word of file size
        );

        
        private string _FilePath;   //文件路径
        /// <summary>
        /// Reset to IntPtr.Zero once SetFiles has built the mapping.
        /// </summary>
        private IntPtr vFileHandle; //文件句柄

        private IntPtr vMappingHandle;  //内存映射文件句柄

        /// <summary>
        /// Base address of the mapped view; every copy in Read and Write starts at vHead plus an
        /// offset.
        /// </summary>
        private IntPtr vHead;//内存映射文件头地址
        /// <summary>
        /// Cursor for the Read and Write overloads without a position; starts at 0.
        /// </summary>
        private uint posi; //当前地址映射位
        /// <summary>
        /// Mapped length in bytes and the end bound for every copy.
        /// </summary>
        private uint filelength;//文件大小
        /// <summary>
        /// GUID string, new for each instance, used as the mapping object's name.
        /// </summary>
        private string guids;//文件内存映像的名称标志

        /// <param name="FilePath">文件存储路径</param>
        public CysabexFileStream(string FilePath)
        {
            // Defaults to read-only access, sized to the existing file.
            SetFiles(FilePath,FileAccess.Read,0);
        }
        /// <param name="FilePath">文件存储路径</param>
        /// <param name="fileAccess">文件内存的访问类型</param>
        public CysabexFileStream(string FilePath, FileAccess fileAccess)
        {
            SetFiles(FilePath, fileAccess, 0);
        }

        /// <param name="FilePath">文件存储路径</param>
        /// <param name="fileAccess">文件内存的访问类型</param>
        public CysabexFileStream(string FilePath, FileAccess fileAccess,uint filesize)
        {
            // A nonzero filesize sets the mapping size instead of the file's own size.
            SetFiles(FilePath, fileAccess, filesize);
        }

        /// <param name="FilePath">文件存储路径</param>
        /// <param name="fileAccess">文件内存的访问类型</param>
        /// <param name="filesize">指定大太小的空文件</param>
        private void SetFiles(string FilePath, FileAccess fileAccess,uint filesize)
        {
            _FilePath = FilePath;
            // A new GUID per instance gives each stream its own mapping object, because
            // CreateFileMapping with an existing name returns the existing object.
            guids = Guid.NewGuid().ToString();
            switch (fileAccess)
            {
                case FileAccess.Read:
                    // OpenOrCreate creates an empty file when the path does not exist. With
                    // filesize 0 the length is then 0, mapping an empty file fails, and the
                    // handles stay zero.
                    vFileHandle = CreateFile(_FilePath, GENERIC_READ, FileShare.Read, IntPtr.Zero,
                     FileMode.OpenOrCreate, FILE_ATTRIBUTE_NORMAL | FILE_FLAG_SEQUENTIAL_SCAN, IntPtr.Zero);
                    // A positive filesize is used as given; otherwise the size comes from the open
                    // file.
                    if (filesize > 0)
                    {
                        filelength = filesize;
                    }
                    else
                    {
                        filelength = GetFileSize(vFileHandle,IntPtr.Zero);
                    }

                    // With read-only protection the mapping cannot be larger than the file on
                    // disk, so a filesize beyond the file's size makes this call fail.
                    vMappingHandle = CreateFileMapping(vFileHandle, IntPtr.Zero, PAGE_READONLY,
                        0, filelength, guids);

                    vHead = MapViewOfFile(vMappingHandle, FILE_MAP_READ, 0, 0, IntPtr.Zero);

                    break;
                case FileAccess.ReadWrite:
                    // Read rights are requested with write rights because a read-write mapping
                    // needs both on the file handle.
                    vFileHandle = CreateFile(_FilePath, GENERIC_READ | GENERIC_WRITE, FileShare.ReadWrite, IntPtr.Zero,
                     FileMode.OpenOrCreate, FILE_ATTRIBUTE_NORMAL | FILE_FLAG_SEQUENTIAL_SCAN, IntPtr.Zero);
                    if (filesize > 0)
                    {
                        filelength = filesize;
                    }
                    else
                    {
                        filelength = GetFileSize(vFileHandle, IntPtr.Zero);
                    }

                    // With read-write protection, a filesize larger than the file grows the file
                    // on disk to that size.
                    vMappingHandle = CreateFileMapping(vFileHandle, IntPtr.Zero, PAGE_READWRITE,
                        0, filelength, guids);

                    vHead = MapViewOfFile(vMappingHandle, FILE_MAP_READ | FILE_MAP_WRITE, 0, 0, IntPtr.Zero);

                    break;
                case FileAccess.Write:
                    // Opens and maps exactly as ReadWrite does, but shares the file only for
                    // writing with other openers.
                    vFileHandle = CreateFile(_FilePath, GENERIC_READ | GENERIC_WRITE, FileShare.Write, IntPtr.Zero,
                     FileMode.OpenOrCreate, FILE_ATTRIBUTE_NORMAL | FILE_FLAG_SEQUENTIAL_SCAN, IntPtr.Zero);
                    if (filesize > 0)
                    {
                        filelength = filesize;
                    }
                    else
                    {
                        filelength = GetFileSize(vFileHandle, IntPtr.Zero);
                    }
                    vMappingHandle = CreateFileMapping(vFileHandle, IntPtr.Zero, PAGE_READWRITE,
                        0, filelength, guids);

                    vHead = MapViewOfFile(vMappingHandle, FILE_MAP_READ | FILE_MAP_WRITE, 0, 0, IntPtr.Zero);

                    break;
                // Any other value leaves the handles at zero, so Read and Write later return -1.
                default:
                    break;
            }
            // The mapping object keeps its own reference to the file, so the file handle can be
            // closed here while the view stays usable.
            CloseHandle(vFileHandle);
            vFileHandle = IntPtr.Zero;
        }

        /// <summary>
        /// 释放SisenFileStream对象资源
        /// </summary>
        public void Dispose()
        {
            // The view is unmapped before its mapping handle is closed. The fields are not reset,
            // so no Read or Write may follow Dispose.
            UnmapViewOfFile(vHead);
            CloseHandle(vMappingHandle);
            CloseHandle(vFileHandle);
        }

        /// <summary>
        /// 内存映射文件头指标
        /// </summary>
        public uint Position
        {
            get
            {
                return posi;
            }
            set
            {
                // Not range-checked; for Read, a value at or past Length makes the call return 0.
                posi = value;
            }
        }
        /// <summary>
        ///内存映像标志符
        /// </summary>
        public string Guids
        {
            // Name of the mapping object. Another process that opens a mapping under this name
            // reaches the same memory while this instance holds it open.
            get
            {
                return guids;
            }
        }
        /// <summary>
        /// 文件大小
        /// </summary>
        public uint Length
        {
            get
            {
                return filelength;
            }
        }
        /// <summary>
        /// 读文件
        /// </summary>
        /// <param name="readbyts">存储文件byte</param>
        /// <param name="offset">存储文件byte偏移值</param>
        /// <param name="count">存储文件的个数</param>
        public int Read(ref byte[] readbyts,int offset,int count)
        {
            // Returns -1 when nothing was mapped, 0 at the end of data and 1 after any copy; the
            // return value is not a byte count.
            if (vMappingHandle == IntPtr.Zero||vHead==IntPtr.Zero)
            {
                return -1;
            }
            if (posi>=filelength)
            {
                return 0;   //读到尾则自动返回，并返回值0。
            }
            // uint plus int is evaluated as long, so this sum does not wrap. Length 100, Position
            // 90 and count 20 copy only 10 bytes and move Position to 100, and the next call
            // returns 0.
            if (posi + count > filelength)
            {
                Marshal.Copy(vHead + (int)posi, readbyts, offset, (int)(filelength - posi));  
                posi = filelength;//分析指针位置
                return 1; 
            }
            // readbyts must hold offset + count bytes, or Marshal.Copy throws.
            Marshal.Copy(vHead + (int)posi, readbyts, offset, count);
            posi += (uint)count;//分析指针位置
            return 1;
        }
        /// <summary>
        /// 读文件
        /// </summary>
        /// <param name="readbyts">存储文件byte</param>
        /// <param name="offset">存储文件byte偏移值</param>
        /// <param name="count">存储文件的个数</param>
        /// <param name="position">起始读取地址指位符</param>
        public int Read(ref byte[] readbyts, int offset, int count,uint position)
        {
            if (vMappingHandle == IntPtr.Zero || vHead == IntPtr.Zero)
            {
                return -1;
            }
            // Uses the caller's position and leaves Position untouched, so it can run between
            // cursor reads without moving the cursor.
            if (position >= filelength)
            {
                return 0;   //读到尾则自动返回，并返回值0。
            }
            // Clipped at Length: position 95, count 10 and Length 100 copy 5 bytes.
            if (position + count > filelength)
            {
                Marshal.Copy(vHead + (int)position, readbyts, offset, (int)(filelength - position));
                return 1;
            }
            Marshal.Copy(vHead + (int)position, readbyts, offset, count);
            return 1;
        }
        /// <summary>
        /// 写文件
        /// </summary>
        /// <param name="byts">写入的文件byte</param>
        /// <param name="offset">写入文件byte偏移值</param>
        /// <param name="count">写入文件byte的个数</param>
        public int Write(byte[] byts, int offset, int count)
        {
            // Same return codes as Read. Bytes land in the view, which is backed by the file.
            if (vMappingHandle == IntPtr.Zero || vHead == IntPtr.Zero)
            {
                return -1;
            }
            // Writes are clipped at Length rather than growing the mapping. Length 100, Position
            // 95 and count 10 write 5 bytes and leave Position at 100.
            if (posi + count > filelength)
            {
                Marshal.Copy(byts,offset,vHead + (int)posi, (int)(filelength - posi));
                //写入文件的同时，缓冲内存文件必须应更新，必须用内存映射文件的头指针进行写入。
                posi = filelength;//分析指针位置
                return 1;
            }
            Marshal.Copy(byts, offset, vHead + (int)posi, count);
            posi += (uint)count;//分析指针位置
            return 1;
        }
        /// <summary>
        /// 写文件
        /// </summary>
        /// <param name="byts">写入的文件byte</param>
        /// <param name="offset">写入文件byte偏移值</param>
        /// <param name="count">写入文件byte的个数</param>
        /// <param name="position">起始写入地址指位符</param>
        public int Write(byte[] byts, int offset, int count, uint position)
        {
            if (vMappingHandle == IntPtr.Zero || vHead == IntPtr.Zero)
            {
                return -1;
            }
            // A position past Length is rejected with -1, while a position equal to Length copies
            // nothing and returns 1.
            if (position > filelength)
            {
                return -1;
            }
            // The long cast keeps the sum from wrapping for large position values; past Length,
            // only the bytes up to Length are written.
            if ((long)position + count > filelength)
            {
                Marshal.Copy(byts, offset, vHead + (int)position, (int)(filelength - position));
                //写入文件的同时，缓冲内存文件必须应更新，必须用内存映射文件的头指针进行写入。
                return 1;
            }
            Marshal.Copy(byts, offset, vHead + (int)position, count);
            return 1;
        }
    }
}
