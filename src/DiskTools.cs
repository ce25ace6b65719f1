/*
 * Lists physical disks and volumes through Win32 device queries and WMI, and uses those lists to
 * allow or refuse raw image writes, FAT32 formatting and chkdsk runs, and to build a text health
 * report. Disks reads WMI metadata, then CompleteInventory marks disks as protected and asks each
 * device for its length and bus. Before any write, Validate re-reads the inventory and compares
 * identity fields with the caller's copy. WriteImage then takes every volume on the target disk
 * with LockDisk, checks the open drive handle again and copies with a SHA-256 read-back. Smart
 * queries several sources, each in its own try block, and lists the ones that failed.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.ComponentModel;
using System.Text;
using System.Linq;
using System.Threading;
using System.Drawing;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Management;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using DiscUtils;
using DiscUtils.Udf;
using DiscUtils.Iso9660;
namespace LanteDor {
internal static class DiskTools {
    /// <summary>
    /// Access flags combined with | in Open calls; 0 is used alone for handles that only query the
    /// device.
    /// </summary>
    const uint Read = 0x80000000, Write = 0x40000000;
    /// <summary>
    /// Number forms the \\.\PhysicalDrive path. Bytes starts as the WMI size and is replaced by the
    /// device-reported length in InspectDisk. ToString divides by 2^30, so 16106127360 bytes prints
    /// as 15.0.
    /// </summary>
    internal sealed class Disk { public int Number; public long Bytes; public string Model, Serial, Pnp, Bus;
        public bool Protected, External; public override string ToString() { return $"Диск {Number} · {Model} · {Bytes / 1073741824.0:F1} ГиБ"; } }
    /// <summary>
    /// Path is the volume name from FindFirstVolume and is shared by every extent of that volume.
    /// Letter is set only when a mount path like "E:\" exists, otherwise ToString shows Path.
    /// </summary>
    internal sealed class Volume { public string Path, Letter; public int DiskNumber; public long Offset, Bytes;
        public override string ToString() { return $"{Letter ?? Path} · диск {DiskNumber} · {Bytes / 1073741824.0:F1} ГиБ"; } }
    [DllImport("kernel32.dll", CharSet=CharSet.Unicode, SetLastError=true)] static extern SafeFileHandle CreateFile(string name,uint access,uint share,IntPtr security,
        uint creation,uint flags,IntPtr template);
    [DllImport("kernel32.dll", SetLastError=true)] static extern bool DeviceIoControl(SafeFileHandle file, uint code, IntPtr input, int size,
        byte[] output, int outputSize, out int returned, IntPtr overlap);
    [DllImport("kernel32.dll", CharSet=CharSet.Unicode, SetLastError=true)] static extern IntPtr FindFirstVolume(StringBuilder name,int size);
    [DllImport("kernel32.dll", CharSet=CharSet.Unicode, SetLastError=true)] static extern bool FindNextVolume(IntPtr find, StringBuilder name, int size);
    [DllImport("kernel32.dll")] static extern bool FindVolumeClose(IntPtr find);
    [DllImport("kernel32.dll", CharSet=CharSet.Unicode, SetLastError=true)] static extern bool GetVolumePathNamesForVolumeName(string volume, char[] paths, int size, out int required);
    [DllImport("kernel32.dll", CharSet=CharSet.Unicode, SetLastError=true)] static extern bool GetVolumePathName(string file, StringBuilder volume, int size);
    [DllImport("kernel32.dll", CharSet=CharSet.Unicode, SetLastError=true)] static extern bool GetVolumeNameForVolumeMountPoint(string mount, StringBuilder volume, int size);
    /// <summary>
    /// The trailing backslash is trimmed so a volume name such as \\?\Volume{...}\ opens the volume
    /// device rather than its root folder. The error code is read before Dispose so no later call
    /// can replace it.
    /// </summary>
    static SafeFileHandle Open(string name, uint access) { var h = CreateFile(name.TrimEnd('\\'), access, 3, IntPtr.Zero, 3, 0, IntPtr.Zero);
        if (h.IsInvalid) { int err = Marshal.GetLastWin32Error(); h.Dispose(); throw new Win32Exception(err, "Не удалось открыть " + name); } return h; }
    /// <summary>
    /// Sends a control code with no input. A reply must hold at least min(bytes, 8) bytes, so a
    /// 24-byte request accepts an 8-byte reply and leaves the rest zero. Requests with bytes = 0
    /// skip the length check.
    /// </summary>
    static byte[] Io(SafeFileHandle h, uint code, int bytes) { byte[] b = new byte[bytes]; int n; if (!DeviceIoControl(h, code, IntPtr.Zero, 0, b, b.Length, out n, IntPtr.Zero)) throw new Win32Exception(Marshal.GetLastWin32Error());
        if (bytes > 0 && n < Math.Min(bytes, 8)) throw new IOException("Неполный ответ диска."); return b; }
    /// <summary>
    /// Layout read here: a count at offset 0, then 24-byte entries from offset 8 holding disk
    /// number (+0), start offset (+8) and length (+16). With count = 2, length must be at least 8 +
    /// 48 = 56. Count must be 1 to 4096, and any negative, empty or overflowing extent throws.
    /// </summary>
    internal static List<Volume> ParseExtents(byte[] data, int length, string path) {
        if (data == null || length < 8 || length > data.Length) throw new IOException("Неполные сведения о расположении тома.");
        int count = BitConverter.ToInt32(data, 0);
        if (count < 1 || count > 4096 || length < 8 + 24 * count) throw new IOException("Неполные или неверные экстенты тома.");
        var list = new List<Volume>();
        for (int i = 0; i < count; i++) { int off = 8 + 24 * i; int disk = BitConverter.ToInt32(data, off);
            long offset = BitConverter.ToInt64(data, off + 8), bytes = BitConverter.ToInt64(data, off + 16);
            if (disk < 0 || offset < 0 || bytes <= 0 || offset > long.MaxValue - bytes) throw new IOException("Неверная геометрия тома.");
            list.Add(new Volume { Path = path, DiskNumber = disk, Offset = offset, Bytes = bytes }); }
        return list;
    }
    /// <summary>
    /// Opens the volume with zero access, since only queries are sent. The first 1024-byte buffer
    /// fits (1024 - 8) / 24 = 42 extents, and at most three sizes are tried.
    /// </summary>
    static List<Volume> ReadExtents(string path, bool skipOptical = false) { using (var h=Open(path,0)) { int size=1024;
            for (int attempt=0; attempt<3; attempt++) { byte[] data=new byte[size]; int n;
                if (DeviceIoControl(h,0x00560000,IntPtr.Zero,0,data,data.Length,out n,IntPtr.Zero)) return ParseExtents(data,n,path);
                int err=Marshal.GetLastWin32Error();
                // On error 234 the partial reply still carries the count, and the buffer is
                // resized to fit exactly. Example: count 50 needs 8 + 24 * 50 = 1208 > 1024, so
                // the loop retries with 1208. A count that already fits falls through to the throw
                // below.
                if (err==234 && n >= 4) { int count=BitConverter.ToInt32(data,0); if (count>0 && count<=4096 && 8+24*count>size) { size=8+24*count; continue; } }
                // Only when the device query reports type 2 is a failed volume returned with no
                // extents, so it is skipped rather than blocking the write. Every other failure
                // throws.
                if (skipOptical) try { var device=Io(h,0x002D1080,12); if (BitConverter.ToUInt32(device,0)==2) return new List<Volume>(); }
                    catch (Win32Exception) { } catch (IOException) { }
                throw new IOException("Не удалось проверить том перед записью: "+path,new Win32Exception(err)); }
            // Reached only when the count grew on all three attempts.
            throw new IOException("Разметка тома меняется; запись запрещена."); } }
    /// <summary>
    /// Callers get one Volume; a volume spread over several extents throws, even when every extent
    /// is on the same disk.
    /// </summary>
    static Volume Extent(string path) { var list=ReadExtents(path); if (list.Count!=1) throw new IOException("Составные/динамические тома не поддерживаются."); return list[0]; }
    /// <summary>
    /// FindNextVolume returning false ends the loop. Only error 18 is accepted as the normal end;
    /// any other code throws. The find handle is closed in finally whichever way the loop exits.
    /// </summary>
    static List<string> VolumePaths() { var list = new List<string>(); var sb = new StringBuilder(1024); var find = FindFirstVolume(sb, sb.Capacity); if (find == new IntPtr(-1)) throw new Win32Exception(Marshal.GetLastWin32Error());
        try { do list.Add(sb.ToString()); while (FindNextVolume(find, sb, sb.Capacity)); int err=Marshal.GetLastWin32Error(); if (err!=18) throw new Win32Exception(err); } finally { FindVolumeClose(find); } return list; }
    /// <summary>
    /// A volume whose extents cannot be read, or that has several extents, is left out of the list
    /// with no warning. Letter takes the first returned path of the form "X:\", and stays null if
    /// the names call fails.
    /// </summary>
    public static List<Volume> Volumes() { var result = new List<Volume>(); foreach (string path in VolumePaths()) { try { var volume = Extent(path); var names = new char[32768]; int needed;
            if (GetVolumePathNamesForVolumeName(path, names, names.Length, out needed)) volume.Letter = new string(names).Split('\0').FirstOrDefault(v => v.Length == 3 && v[1] == ':');
            result.Add(volume); } catch (Win32Exception) { } catch (IOException) { } } return result; }
    /// <summary>
    /// read is passed in so the extent source can be replaced. A null result stops the write. Any
    /// volume with an extent on the target disk must be single-extent, so a spanned volume that
    /// only touches this disk still blocks writing. Empty results (skipped volumes) add nothing.
    /// </summary>
    internal static List<Volume> WriteVolumes(int number, IEnumerable<string> paths, Func<string,List<Volume>> read, CancellationToken stop) {
        var volumes = new List<Volume>();
        foreach (string path in paths) { stop.ThrowIfCancellationRequested(); var found = read(path);
            if (found==null) throw new IOException("Не удалось проверить все тома; запись запрещена.");
            if (found.Any(v=>v.DiskNumber==number)) { if (found.Count!=1) throw new IOException("На выбранном диске есть составной/динамический том. Запись образа запрещена."); volumes.Add(found[0]); } }
        return volumes; }
    /// <summary>
    /// Resolves a file path to its mount-point root, then to the volume name, then to that volume's
    /// single extent. A path on a spanned volume throws from Extent.
    /// </summary>
    static int PathDisk(string path) { StringBuilder volume=new StringBuilder(1024), mount=new StringBuilder(1024);
        if (!GetVolumePathName(Path.GetFullPath(path),volume,volume.Capacity) || !GetVolumeNameForVolumeMountPoint(volume.ToString(),mount,mount.Capacity))
            throw new Win32Exception(Marshal.GetLastWin32Error(),"Не удалось определить диск важного файла.");
        return Extent(mount.ToString()).DiskNumber; }
    public static void RequirePathOnDisk(string path, Disk expected) { if (expected==null || PathDisk(path)!=expected.Number) throw new IOException("Выберите файл или папку на выбранном для теста диске."); }
    public static bool CanOverwrite(Disk disk) { return disk != null && disk.External && !disk.Protected; }
    /// <summary>
    /// Bus types 7 (USB) and 4 (IEEE 1394) are always external. Types 12 (SD) and 13 (MMC) count
    /// only with the removable flag set. NVMe, SATA and all others are internal.
    /// </summary>
    static bool ExternalStorage(int bus, bool removable) { return bus==7 || bus==4 || ((bus==12 || bus==13) && removable); }
    /// <summary>
    /// On any failure the defaults stay: not external and bus unknown. Such a disk then fails
    /// CanOverwrite.
    /// </summary>
    static void ReadStorage(SafeFileHandle handle, out bool external, out string bus) { external=false; bus="тип подключения не определён";
        IntPtr ptr=Marshal.AllocHGlobal(12);
            try { Marshal.Copy(new byte[12],0,ptr,12); var data=new byte[4096]; int n;
                // The 12-byte zeroed input is the query. The reply must be at least 36 bytes, and
                // its own size field at offset 4 must also say 36 or more, before offsets 10 and
                // 28 are read.
                if (!DeviceIoControl(handle,0x002D1400,ptr,12,data,data.Length,out n,IntPtr.Zero) || n<36 || BitConverter.ToUInt32(data,4)<36) return;
                int type=BitConverter.ToInt32(data,28); external=ExternalStorage(type,data[10]!=0);
                bus=type==7?"USB":type==17?"NVMe":type==13?"MMC":type==12?"SD":type==4?"IEEE 1394":type==11?"SATA":"Storage Bus "+type;
            } finally { Marshal.FreeHGlobal(ptr); }
    }
    /// <summary>
    /// Collects disk numbers holding the Windows folder, the app folder, the system folder, the
    /// temp path and any extra paths. Blank paths are skipped. Any lookup failure, including a
    /// spanned volume, throws instead of returning a partial set.
    /// </summary>
    static HashSet<int> ProtectedDisks(IEnumerable<string> additional) { var result=new HashSet<int>(); foreach (string p in new[]{Environment.GetFolderPath(Environment.SpecialFolder.Windows),
        Paths.AppDir,Environment.GetFolderPath(Environment.SpecialFolder.System),Path.GetTempPath()}.Concat(additional??new string[0]))
        if (!string.IsNullOrWhiteSpace(p)) result.Add(PathDisk(p));
        // Adds disks that WMI reports as holding boot partitions, page files, or boot and system
        // volumes. Each row is disposed inside the loop.
        using (var s=WmiQuery("root\\cimv2","SELECT DiskIndex FROM Win32_DiskPartition WHERE BootPartition=True")) using (var r=s.Get()) foreach (ManagementObject o in r) using (o) result.Add(Convert.ToInt32(o["DiskIndex"]));
        using (var s=WmiQuery("root\\cimv2","SELECT Name FROM Win32_PageFileUsage")) using (var r=s.Get()) foreach (ManagementObject o in r) using (o) result.Add(PathDisk(Convert.ToString(o["Name"])));
        using (var s=WmiQuery("root\\cimv2","SELECT DeviceID FROM Win32_Volume WHERE BootVolume=True OR SystemVolume=True")) using (var r=s.Get()) foreach (ManagementObject o in r) using (o) result.Add(Extent(Convert.ToString(o["DeviceID"])).DiskNumber);
        return result; }
    /// <summary>
    /// The exception types treated as expected inventory failures. Catch filters elsewhere let
    /// every other type propagate.
    /// </summary>
    static bool InventoryError(Exception e) {
        return e is Win32Exception || e is ManagementException || e is IOException || e is UnauthorizedAccessException; }
    internal sealed class Inventory { public List<Disk> Disks=new List<Disk>(); public List<Volume> Volumes=new List<Volume>();
        public readonly List<string> Warnings=new List<string>(); }
    internal static Inventory ReadInventory() {
        return ReadInventory(w=>Disks(w),Volumes); }
    /// <summary>
    /// Disks and volumes are read independently, so a failure in one leaves its empty list and a
    /// warning while the other still loads. Passing Warnings.Add lets per-disk warnings from
    /// CompleteInventory land in the same list.
    /// </summary>
    internal static Inventory ReadInventory(Func<Action<string>,List<Disk>> disks,Func<List<Volume>> volumes) {
        var result = new Inventory();
        try { result.Disks = disks(result.Warnings.Add); }
        catch (Exception e) when (InventoryError(e)) { result.Warnings.Add("Список дисков: "+e.Message); }
        try { result.Volumes = volumes(); }
        catch (Exception e) when (InventoryError(e)) { result.Warnings.Add("Список томов: "+e.Message); }
        return result; }
    /// <summary>
    /// If the protection set cannot be built it stays null, and every disk is then marked
    /// Protected. Example: set {0} with disks 0 and 1 protects only disk 0. If inspecting disk 1
    /// then throws, disk 1 also becomes Protected and not external.
    /// </summary>
    internal static List<Disk> CompleteInventory(IEnumerable<Disk> metadata, Func<HashSet<int>> protection,
        Action<Disk> inspect, Action<string> warning) {
        HashSet<int> protectedDisks=null;
        try { protectedDisks=protection(); }
        catch (Exception e) when (InventoryError(e)) { if (warning != null)
            warning("Проверка защиты дисков: "+e.Message+". Запись заблокирована; диагностика доступна."); }
        var result = new List<Disk>();
        foreach (Disk disk in metadata) {
            disk.Protected = protectedDisks==null || protectedDisks.Contains(disk.Number);
            // Reset before inspect, so only a successful InspectDisk can make a disk external.
            disk.External = false;
            try { inspect(disk); }
            catch (Exception e) when (InventoryError(e)) { disk.External=false; disk.Protected=true;
                if (warning != null) warning("Диск "+disk.Number+": "+e.Message+". Доступна только диагностика."); }
            result.Add(disk);
        }
        return result; }
    /// <summary>
    /// A property that is null becomes "" through Convert.ToString, and a missing property throws
    /// ManagementException, which also gives "". Callers can test Length without null checks.
    /// </summary>
    static string Metadata(ManagementBaseObject row,string name) {
        try { return Convert.ToString(row[name]).Trim(); }
        catch (ManagementException) { return ""; } }
    public static List<Disk> Disks() { return Disks(null); }
    static List<Disk> Disks(Action<string> warning) {
        var result=new List<Disk>();
        using (var s=WmiQuery("root\\cimv2","SELECT * FROM Win32_DiskDrive")) using (var r=s.Get()) foreach(ManagementObject o in r) using (o) { int n; long size;
            // Rows without a numeric, non-negative Index are dropped. An unreadable Size leaves 0
            // until InspectDisk sets the real length.
            if (!int.TryParse(Metadata(o,"Index"),out n) || n<0) continue;
            long.TryParse(Metadata(o,"Size"),out size);
            result.Add(new Disk { Number=n, Bytes=size, Model=Metadata(o,"Model"), Serial=Metadata(o,"SerialNumber"), Pnp=Metadata(o,"PNPDeviceID"), Bus=Metadata(o,"InterfaceType") });
        }
        return CompleteInventory(result.OrderBy(d=>d.Number),()=>ProtectedDisks(null),InspectDisk,warning);
    }
    /// <summary>
    /// The 8-byte length reply replaces the WMI size, and the storage query replaces the WMI
    /// interface type in Bus. A failure to open or query throws, and CompleteInventory catches it.
    /// </summary>
    internal static void InspectDisk(Disk disk) {
        using (SafeFileHandle h=Open(@"\\.\PhysicalDrive"+disk.Number,Read)) {
            disk.Bytes=BitConverter.ToInt64(Io(h,0x0007405C,8),0);
            bool external; string bus; ReadStorage(h,out external,out bus); disk.External=external; disk.Bus=bus; }
    }
    /// <summary>
    /// An empty Pnp never matches, so a disk that reports no device ID can never pass Validate or a
    /// read-only chkdsk check.
    /// </summary>
    public static bool SameDisk(Disk a,Disk b) { return a!=null && b!=null && a.Number==b.Number && a.Bytes==b.Bytes && a.Model==b.Model &&
        a.Serial==b.Serial && a.Pnp==b.Pnp && !string.IsNullOrWhiteSpace(a.Pnp); }
    /// <summary>
    /// The caller's copy is checked first, then a fresh inventory is read. SingleOrDefault throws
    /// if two rows share the number. Protection is computed again with protectedPaths, so a disk
    /// holding, for example, the source image is refused. A failure in that second ProtectedDisks
    /// call propagates.
    /// </summary>
    internal static void Validate(Disk expected, bool externalOnly, params string[] protectedPaths) {
        if (externalOnly && !CanOverwrite(expected)) throw new IOException("Запись образа и форматирование разрешены только на внешнем незащищённом носителе.");
        var actual=Disks().SingleOrDefault(d=>d.Number==expected.Number);
        if (!SameDisk(expected,actual) || actual.Protected || (externalOnly && !CanOverwrite(actual)) || ProtectedDisks(protectedPaths).Contains(actual.Number)) throw new IOException(
            "Диск изменился или содержит Windows, файл подкачки, LanteDor либо исходный образ. Операция запрещена.");
    }
    /// <summary>
    /// Opens each volume on the target disk for read and write and sends it two control calls with
    /// no data. The handles are returned open, because the caller must hold them for the whole
    /// write. If any step fails, every handle opened so far is disposed before rethrowing.
    /// </summary>
    static List<SafeFileHandle> LockDisk(int number, CancellationToken stop) { var handles = new List<SafeFileHandle>();
        try { foreach (var v in WriteVolumes(number, VolumePaths(), p => ReadExtents(p, true), stop)) { var h = Open(v.Path,Read|Write); handles.Add(h); Io(h,0x00090018,0); Io(h,0x00090020,0); } return handles;
        } catch { foreach (var h in handles) h.Dispose(); throw; } }
    /// <summary>
    /// The device query gives the drive number at offset 4, and the length query gives the size.
    /// Both must match the validated Disk, so the handle is tied to the disk that was checked.
    /// </summary>
    static void CheckHandle(SafeFileHandle h, Disk expected) { var device = Io(h,0x002D1080,12); var length = Io(h,0x0007405C,8);
        if (BitConverter.ToInt32(device,4) != expected.Number || BitConverter.ToInt64(length,0)!=expected.Bytes) throw new IOException("Изменилась идентичность/ёмкость диска."); }
    /// <summary>
    /// Validates, checks the image size, locks the volumes, opens the raw drive, then checks and
    /// validates again. The second pass catches changes made between the first check and the
    /// locking.
    /// </summary>
    public static void WriteImage(Disk disk,string image,CancellationToken stop,Action<int> progress) {
        stop.ThrowIfCancellationRequested(); Validate(disk,true,image); var imageLength=new FileInfo(image).Length; if (imageLength<=0 || imageLength>disk.Bytes) throw new IOException("Образ пуст или больше выбранного диска.");
        var locks=LockDisk(disk.Number,stop);
        // The sector size is read at offset 20 of the 24-byte geometry reply, and only 512 or 4096
        // is accepted.
        try { using(var h=Open(@"\\.\PhysicalDrive"+disk.Number,Write|Read)) { CheckHandle(h,disk); stop.ThrowIfCancellationRequested(); Validate(disk,true,image); int sector=BitConverter.ToInt32(Io(h,0x00070000,24),20); if (sector!=512 && sector!=4096) throw new IOException("Неподдерживаемый сектор.");
            // The last chunk is written padded to whole sectors. Example: a 1000-byte image with
            // 512-byte sectors writes 1024 bytes, which must fit in disk.Bytes.
            if ((imageLength+sector-1)/sector*sector>disk.Bytes) throw new IOException("Образ не помещается с учётом размера сектора.");
            using (var target=new FileStream(h,FileAccess.ReadWrite,1048576))
            using (var source=new FileStream(image,FileMode.Open,FileAccess.Read,FileShare.Read)) CopyImage(source,target,imageLength,sector,stop,progress);
        } } finally { foreach (var h in locks) h.Dispose(); }
        // Runs only when the copy succeeded and the volume handles are released: a final control
        // call through a query-only drive handle.
        using (var h=Open(@"\\.\PhysicalDrive"+disk.Number,0)) Io(h,0x00070140,0); }
    /// <summary>
    /// Writes in two passes that share one buffer, then compares the hashes. Progress runs 0–50
    /// while writing and 50–100 while reading back. Only whole sectors reach target, because a
    /// short chunk is zero-padded, yet only image bytes are hashed.
    /// </summary>
    internal static void CopyImage(Stream source,Stream target,long bytes,int sector,CancellationToken stop,Action<int> progress) {
        if (bytes<=0 || (sector!=512 && sector!=4096)) throw new IOException("Неверный размер образа/сектора.");
        // The 1 MiB buffer is a multiple of both sector sizes, so a padded chunk never exceeds it.
        var buffer=new byte[1048576]; long pos=0; using (var imageHash=SHA256.Create()) using (var writtenHash=SHA256.Create()) {
            while (pos<bytes) { stop.ThrowIfCancellationRequested(); int want=(int)Math.Min(buffer.Length,bytes-pos); int got=0;
                // Read may return fewer bytes than asked, so it loops until the chunk is full.
                // Zero means the image ended early.
                while (got<want) { int n=source.Read(buffer,got,want-got); if (n==0) throw new IOException("Неполный образ."); got+=n; }
                imageHash.TransformBlock(buffer,0,got,null,0);
                // Example: a 1,500,000-byte image with 512-byte sectors. The second chunk is
                // 451,424 bytes and is padded to 882 * 512 = 451,584, so 160 zero bytes follow it.
                int padded=(got+sector-1)/sector*sector;
                Array.Clear(buffer,got,padded-got);
                // pos * 50 / bytes uses long arithmetic, so large images do not overflow before
                // the division. Halfway through writing it reports 25.
                target.Write(buffer,0,padded); pos+=got; if (progress!=null) progress((int)(pos*50/bytes));
            }
            imageHash.TransformFinalBlock(new byte[0],0,0);
            // Flush(true) also asks the OS to flush to the device, so the read-back sees the data
            // on disk rather than only buffered writes.
            target.Flush(); if (target is FileStream) ((FileStream)target).Flush(true);
            target.Position=0; pos=0;
            while (pos<bytes) { stop.ThrowIfCancellationRequested(); int want=(int)Math.Min(buffer.Length,bytes-pos);
                // Reads back the same padded length that was written, then hashes only want bytes,
                // leaving the zero padding out of the comparison.
                int padded=(want+sector-1)/sector*sector; int got=0; while (got<padded) { int n=target.Read(buffer,got,padded-got); if (n==0) throw new IOException("Неполная проверка записи."); got+=n; }
                writtenHash.TransformBlock(buffer,0,want,null,0); pos+=want; if (progress!=null) progress((int)(50+pos*50/bytes));
            }
            writtenHash.TransformFinalBlock(new byte[0],0,0);
            if (!imageHash.Hash.SequenceEqual(writtenHash.Hash)) throw new IOException("SHA-256 записанного образа не совпал."); }
    }
    /// <summary>
    /// Validates, opens the volume, reloads its extent and compares disk, offset and size with the
    /// caller's Volume before anything is changed. The volume's offset in sectors goes to the
    /// formatter. checked makes an offset beyond the uint range throw. Example: offset 1048576 with
    /// 512-byte sectors gives 2048.
    /// </summary>
    public static void FormatFat32(Disk disk,Volume volume,CancellationToken stop,Action<int> progress) {
        stop.ThrowIfCancellationRequested();
        Validate(disk,true); if (volume.DiskNumber!=disk.Number) throw new IOException("Том не принадлежит выбранному диску.");
        using (SafeFileHandle h=Open(volume.Path,Read|Write)) {
            var fresh=Extent(volume.Path); if (fresh.DiskNumber!=disk.Number || fresh.Offset!=volume.Offset || fresh.Bytes!=volume.Bytes) throw new IOException("Разметка изменилась.");
            int sector=BitConverter.ToInt32(Io(h,0x00070000,24),20);
            // The same two no-data control calls as in LockDisk are sent on this volume handle
            // before the second Validate and before formatting.
            Fat32Formatter.Calculate(volume.Bytes,sector); Io(h,0x00090018,0); Io(h,0x00090020,0);
            stop.ThrowIfCancellationRequested(); Validate(disk,true);
            using (var volumeStream=new FileStream(h,FileAccess.ReadWrite,1048576))
                Fat32Formatter.Format(volumeStream,volume.Bytes,sector,checked((uint)(volume.Offset/sector)),stop,progress);
        } using (SafeFileHandle h=Open(@"\\.\PhysicalDrive"+disk.Number,0)) Io(h,0x00070140,0); }
    /// <summary>
    /// Needs a letter of the form "X:\". Repair mode runs the full Validate without the external
    /// requirement, so a non-protected internal disk is allowed. A read-only scan only checks that
    /// the disk's identity has not changed.
    /// </summary>
    public static string Repair(Disk disk,Volume volume,bool repair,CancellationToken stop,Action<string> log) {
        if (volume.DiskNumber!=disk.Number || string.IsNullOrWhiteSpace(volume.Letter) || volume.Letter.Length!=3 || volume.Letter[1]!=':') throw new IOException("Для chkdsk нужен том с буквой.");
        if (repair) Validate(disk,false); else if (!SameDisk(disk,Disks().Find(d=>d.Number==disk.Number))) throw new IOException("Диск изменился.");
        var output = new StringBuilder();
        using(var p=new Process()) { p.StartInfo=new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),"chkdsk.exe"),
            volume.Letter.Substring(0,2)+(repair?" /f":"")){ UseShellExecute=false, CreateNoWindow=true, RedirectStandardOutput=true,RedirectStandardError=true,RedirectStandardInput=true };
        // The handler can run on pool threads for both streams at once, so appends to output are
        // locked.
        DataReceivedEventHandler onData=(_,e)=>{ if (e.Data==null) return; lock(output) output.AppendLine(e.Data); if (log!=null) log(e.Data); };
        // Writes "N" and closes stdin, so any console question gets an answer and chkdsk cannot
        // wait for input.
        p.OutputDataReceived+=onData; p.ErrorDataReceived+=onData; p.Start(); p.StandardInput.WriteLine("N"); p.StandardInput.Close();
        p.BeginOutputReadLine(); p.BeginErrorReadLine();
        // Polls every 250 ms. Only a read-only scan is stopped on cancellation; a repair run
        // always waits for chkdsk to exit.
        while (!p.WaitForExit(250)) {
            if (!repair && stop.IsCancellationRequested) { p.Kill(); p.WaitForExit(); stop.ThrowIfCancellationRequested(); }
        }
        // WaitForExit with no timeout also waits for the redirected output to finish, so output is
        // complete before it is returned.
        p.WaitForExit();
        return "CHKDSK: код " + p.ExitCode + "\r\n" + output;
        }
    }
    /// <summary>
    /// WMI instance names are matched by prefix, both with backslashes replaced by underscores and
    /// as given. An empty pnp never matches.
    /// </summary>
    static bool MatchesSmart(string instance,string pnp) { return !string.IsNullOrWhiteSpace(pnp) &&
        (instance.StartsWith(pnp.Replace('\\','_'),StringComparison.OrdinalIgnoreCase) || instance.StartsWith(pnp,StringComparison.OrdinalIgnoreCase)); }
    /// <summary>
    /// Each WMI query has an 8-second timeout. A timeout surfaces as an exception that callers
    /// catch through InventoryError.
    /// </summary>
    static ManagementObjectSearcher WmiQuery(string scope,string query) { var search=new ManagementObjectSearcher(scope,query);
        search.Options.Timeout=TimeSpan.FromSeconds(8); return search; }
    /// <summary>
    /// SmartReport supplies the query bytes, which are copied into unmanaged memory freed in
    /// finally. The reply buffer is the same size, and SmartReport decodes the returned byte count.
    /// </summary>
    internal static byte[] ReadNvmeHealth(Disk disk) {
        var query=SmartReport.NvmeQuery();
        IntPtr buffer=Marshal.AllocHGlobal(query.Length);
        try { Marshal.Copy(query,0,buffer,query.Length);
            using (var h=Open(@"\\.\PhysicalDrive"+disk.Number,Read)) { var data=new byte[query.Length]; int n;
                if (!DeviceIoControl(h,0x002d1400,buffer,query.Length,data,data.Length,out n,IntPtr.Zero)) throw new Win32Exception(Marshal.GetLastWin32Error());
                return SmartReport.NvmeDescriptor(data,n);
            }
        } finally { Marshal.FreeHGlobal(buffer); }
    }
    static object SmartValue(ManagementBaseObject row,string name) { try { return row[name]; } catch (ManagementException) { return null; } }
    /// <summary>
    /// Only a null disk or cancellation stops the report. Each source has its own try block: a
    /// failure adds a line to sources and the next source is read. hasData records whether any
    /// source gave health data.
    /// </summary>
    public static string Smart(Disk disk,CancellationToken stop=default(CancellationToken)) {
        if (disk==null) throw new IOException("Выберите накопитель.");
        var text=new StringBuilder("ОТЧЁТ О НАКОПИТЕЛЕ\r\n");
        var sources=new List<string>();
        bool hasData=false;
        text.AppendLine("Диск: "+disk.Number);
        text.AppendLine("Модель: "+disk.Model);
        text.AppendLine("Серийный номер: "+(string.IsNullOrWhiteSpace(disk.Serial)?"не сообщён":disk.Serial));
        text.AppendLine("Подключение: "+disk.Bus);
        text.AppendLine("Ёмкость: "+(disk.Bytes/1073741824.0).ToString("F2")+" ГиБ ("+disk.Bytes+" байт)");
        text.AppendLine("Идентификатор устройства: "+disk.Pnp);
        stop.ThrowIfCancellationRequested();
        // Device-level WMI fields come first. A blank field is left out, not printed empty.
        try { using (var search=WmiQuery("root\\cimv2","SELECT * FROM Win32_DiskDrive WHERE Index="+disk.Number))
            using (var rows=search.Get()) foreach (ManagementObject o in rows) using (o) {
                foreach(var item in new[]{new[]{"FirmwareRevision","Прошивка"},new[]{"BytesPerSector","Размер сектора, байт"},new[]{"Partitions","Разделов"}}) {
                    string v=Metadata(o,item[0]); if (v.Length>0) text.AppendLine(item[1]+": "+v); }
                string status=Metadata(o,"Status");
                // Maps known WMI status strings; any other value prints as undetermined.
                text.AppendLine("Состояние устройства Windows: "+(status=="OK"?"Работает":status=="Pred Fail"?"Прогнозируется отказ":status=="Error"?"Ошибка":status=="Degraded"?"Ухудшено":"не определено"));
            }
        } catch (Exception e) when (InventoryError(e)) { sources.Add("Сведения об устройстве: "+e.Message); }
        stop.ThrowIfCancellationRequested(); text.AppendLine();
        // Tried on every disk, but a failure is listed only when Bus is "NVMe", as set by
        // ReadStorage.
        try { text.AppendLine(SmartReport.Nvme(ReadNvmeHealth(disk))); hasData=true; }
        catch (Exception e) when (InventoryError(e)) { if (disk.Bus=="NVMe") sources.Add("Журнал NVMe: "+e.Message); }
        // Filled from the Data and Thresholds classes below. When several rows match, the last one
        // wins.
        byte[] values=null,thresholds=null;
        foreach (string cls in new[]{"MSStorageDriver_FailurePredictStatus","MSStorageDriver_FailurePredictData",
            "MSStorageDriver_FailurePredictThresholds"}) { stop.ThrowIfCancellationRequested();
            // Status, Data and Thresholds are queried in this order. Only a failure of the Data
            // query is listed, since the other two are optional.
            try { using (var search=WmiQuery("root\\WMI","SELECT * FROM "+cls)) using (var rows=search.Get()) foreach (ManagementObject o in rows) using (o) {
                if (!MatchesSmart(Convert.ToString(SmartValue(o,"InstanceName")),disk.Pnp)) continue;
                if (cls.EndsWith("Status")) { object predict=SmartValue(o,"PredictFailure");
                    if (predict!=null) { hasData=true; text.AppendLine("ПРОГНОЗ ATA SMART: "+(Convert.ToBoolean(predict)?"ПРОГНОЗИРУЕТСЯ ОТКАЗ":"порог отказа не заявлен устройством")); } }
                else if (cls.EndsWith("Thresholds")) thresholds=SmartValue(o,"VendorSpecific") as byte[];
                else values=SmartValue(o,"VendorSpecific") as byte[];
            } } catch (Exception e) when (InventoryError(e)) { if (cls.EndsWith("Data")) sources.Add("Атрибуты ATA: "+e.Message); }
        }
        // Attributes are decoded after all three classes are read, so thresholds can still be null
        // here.
        if (values!=null) { try { text.AppendLine(SmartReport.Ata(values,thresholds)); hasData=true; } catch (IOException e) { sources.Add(e.Message); } }
        stop.ThrowIfCancellationRequested();
        // Reliability counters come from the related MSFT_StorageReliabilityCounter objects. A
        // missing value prints as no data, so the full list always appears.
        try { using (var search=WmiQuery(@"root\Microsoft\Windows\Storage","SELECT * FROM MSFT_Disk WHERE Number="+disk.Number))
            using (var rows=search.Get()) foreach (ManagementObject o in rows) using (o) {
                text.AppendLine("ОЦЕНКА WINDOWS STORAGE");
                ushort health;
                if (ushort.TryParse(Metadata(o,"HealthStatus"),out health)) { text.AppendLine("Состояние: "+SmartReport.Health(health)); hasData=true; }
                foreach (var item in new[]{new[]{"FirmwareVersion","Версия прошивки"},new[]{"LogicalSectorSize","Логический сектор, байт"},new[]{"PhysicalSectorSize","Физический сектор, байт"}}) {
                    string v=Metadata(o,item[0]); if (v.Length>0) text.AppendLine(item[1]+": "+v); }
                using (var counters=o.GetRelated("MSFT_StorageReliabilityCounter")) foreach (ManagementObject c in counters) using (c) {
                    text.AppendLine("СЧЁТЧИКИ НАДЁЖНОСТИ WINDOWS");
                    foreach (var item in new[]{new[]{"Temperature","Температура, °C"},new[]{"TemperatureMax","Предельно допустимая температура, °C"},
                        new[]{"Wear","Израсходованный ресурс, %"},new[]{"PowerOnHours","Наработка, часов"},new[]{"ReadErrorsTotal","Ошибки чтения, всего"},
                        new[]{"ReadErrorsCorrected","Исправленные ошибки чтения"},new[]{"ReadErrorsUncorrected","Неисправимые ошибки чтения"},
                        new[]{"WriteErrorsTotal","Ошибки записи, всего"},new[]{"WriteErrorsCorrected","Исправленные ошибки записи"},
                        new[]{"WriteErrorsUncorrected","Неисправимые ошибки записи"},new[]{"StartStopCycleCount","Запуски и остановки"},
                        new[]{"StartStopCycleCountMax","Расчётный предел запусков и остановок"},new[]{"LoadUnloadCycleCount","Циклы загрузки и выгрузки головок"},
                        new[]{"LoadUnloadCycleCountMax","Расчётный предел циклов головок"},new[]{"ReadLatencyMax","Максимальная задержка чтения, мс"},
                        new[]{"WriteLatencyMax","Максимальная задержка записи, мс"},new[]{"FlushLatencyMax","Максимальная задержка сброса кэша, мс"},
                        new[]{"ManufactureDate","Год и неделя изготовления"}}) {
                        object v=SmartValue(c,item[0]);
                        text.AppendLine(item[1]+": "+(v==null?"нет данных":Convert.ToString(v)));
                        if (v!=null) hasData=true;
                    }
                }
            }
        } catch (Exception e) when (InventoryError(e)) { sources.Add("Счётчики Windows: "+e.Message); }
        // Added when no prediction, NVMe log, ATA attribute, health status or counter was found.
        if (!hasData) text.AppendLine("Данные SMART недоступны через этот контроллер или USB-переходник.");
        text.AppendLine("Отсутствие данных или предупреждений не гарантирует исправность накопителя.");
        if (sources.Count>0) text.AppendLine("\r\nНедоступные источники:\r\n"+string.Join("\r\n",sources));
        return text.ToString();
    }
}
}
