/*
 * Builds a bootable UEFI Windows installer on an external volume, either from a window or from
 * console commands. Main installs a resolver for DiscUtils assemblies embedded as resources, then
 * runs Command when arguments are given or opens WriterWindow otherwise. The window lists lettered
 * volumes of disks that DiskTools.CanOverwrite accepts, then runs WindowsMedia.Write on a worker
 * task; progress reaches the UI through a Progress object, and the erase confirmation is
 * marshalled back to the UI thread. WindowsMedia.Write checks the ISO, converts a non-FAT32 volume
 * to FAT32 after confirmation, and copies every file, verifying each by rereading it with SHA-256.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace LanteDor {
 static class Program {
  [STAThread]
  static int Main(string[] words){
   // The handler is registered before any DiscUtils type is needed. It loads an assembly whose
   // simple name starts with "DiscUtils." from a manifest resource named after it plus ".dll".
   // Returning null for other names or missing resources leaves the normal load failure in place.
   AppDomain.CurrentDomain.AssemblyResolve+=(_,args)=>{
    var name=new AssemblyName(args.Name).Name;
    if(!name.StartsWith("DiscUtils.",StringComparison.Ordinal))return null;
    using(var stream=Assembly.GetExecutingAssembly().GetManifestResourceStream(name+".dll")){
     if(stream==null)return null;
     // The resource is copied into a byte array because Assembly.Load takes the raw image, not a
     // stream.
     using(var memory=new MemoryStream()){stream.CopyTo(memory);return Assembly.Load(memory.ToArray());}
    }
   };
   // Any argument switches to console mode; the window is shown only when the program is started
   // with no arguments.
   if(words.Length>0)return Command(words);
   Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);Application.Run(new WriterWindow());return 0;
  }

  /// <summary>
  /// Console commands for the disk layer's jobs that the window does not offer. Any failure prints
  /// its message and exits with 1.
  /// </summary>
  static int Command(string[] args){
   try{
    // Each command is matched on both its name and its exact argument count, so extra or missing
    // arguments fall through to the usage text.
    if(args[0]=="disks" && args.Length==1){
     var inventory=DiskTools.ReadInventory();
     foreach(var disk in inventory.Disks)Console.WriteLine(disk+(DiskTools.CanOverwrite(disk)?" · запись разрешена":" · только диагностика"));
     foreach(var volume in inventory.Volumes)Console.WriteLine(volume);
     foreach(var warning in inventory.Warnings)Console.WriteLine("Предупреждение: "+warning);
    }else if(args[0]=="smart" && args.Length==2)Console.Write(DiskTools.Smart(DiskByNumber(args[1])));
    else if(args[0]=="chkdsk" && (args.Length==2 || args.Length==3 && args[2]=="/f")){
     // The letter argument is normalised so that "E:" and "E:\" both become "E:\" before the
     // case-insensitive comparison with the volume letter. The disk is then found through the
     // volume's own disk number.
     var volume=DiskTools.Volumes().FirstOrDefault(v=>string.Equals(v.Letter,args[1].TrimEnd('\\')+"\\",StringComparison.OrdinalIgnoreCase))??throw new IOException("Том "+args[1]+" не найден.");
     // Passing a third argument is only accepted when it is "/f", so args.Length==3 is the repair
     // flag.
     Console.WriteLine(DiskTools.Repair(DiskByNumber(volume.DiskNumber.ToString()),volume,args.Length==3,CancellationToken.None,null));
    }else if(args[0]=="image" && args.Length==3){
     // The carriage return rewrites the same console line for each percent value.
     DiskTools.WriteImage(DiskByNumber(args[1]),args[2],CancellationToken.None,percent=>Console.Write("\r"+percent+" %"));
     Console.WriteLine("\rОбраз записан и проверен.");
    }else{Console.WriteLine("Использование: LanteDor.exe [disks | smart N | chkdsk X: [/f] | image N ФАЙЛ]");return 1;}
    return 0;
   }catch(Exception exception){Console.WriteLine(exception.Message);return 1;}
  }

  /// <summary>
  /// A non-numeric argument and a number with no matching disk both produce the same "not found"
  /// exception.
  /// </summary>
  static DiskTools.Disk DiskByNumber(string number){int n;return (int.TryParse(number,out n)?DiskTools.Disks().Find(disk=>disk.Number==n):null)??throw new IOException("Диск "+number+" не найден.");}
 }

 sealed class WriterWindow : Form {
  readonly ComboBox targets=new ComboBox();
  readonly TextBox imagePath=new TextBox();
  readonly Button selectImage,refresh,write;
  readonly ProgressBar bar=new ProgressBar();
  readonly Label status;
  CancellationTokenSource operation;
  /// <summary>
  /// Called from WindowsMedia.Write on a worker thread, so Invoke runs the dialog on the UI thread
  /// and blocks until it returns. Confirmation requires typing a phrase built from the selected
  /// disk's number; the combo box is disabled during the operation, so the selection read here is
  /// the one being written.
  /// </summary>
  bool ConfirmErase(string description){return (bool)Invoke(new Func<bool>(()=>{
   var target=(Target)targets.SelectedItem;
   var phrase="СТЕРЕТЬ "+target.Disk.Number;
   using(var dialog=new Form{
    Text="Удаление данных на внешнем носителе",
    StartPosition=FormStartPosition.CenterParent,
    ClientSize=new Size(520,270),
    FormBorderStyle=FormBorderStyle.FixedDialog,
    MaximizeBox=false,MinimizeBox=false,ShowInTaskbar=false,BackColor=Color.White,ForeColor=navy,Font=Font
   }){
    Control label=LabelAt("Все файлы на этом томе будут удалены, том станет FAT32 для загрузки Windows:\n\n"+description+"\n\nПроверьте модель и серийный номер. Для подтверждения введите: "+phrase,20,16,480,150,navy,10f);
    var input=new TextBox();input.SetBounds(20,176,480,28);
    var yes=ButtonAt("Стереть и записать",270,220,230,34,true);yes.Enabled=false;
    var no=ButtonAt("Отмена",150,220,110,34,false);no.DialogResult=DialogResult.Cancel;
    // The confirm button is enabled only while the typed text equals the phrase exactly; for disk
    // 2 that is the prefix followed by a space and "2".
    input.TextChanged+=(_,__)=>yes.Enabled=input.Text==phrase;
    yes.Click+=(_,__)=>{dialog.DialogResult=DialogResult.OK;};
    dialog.Controls.AddRange(new Control[]{label,input,yes,no});dialog.CancelButton=no;
    return dialog.ShowDialog(this)==DialogResult.OK;
   }
  }));}
  readonly Color navy=Color.FromArgb(18,37,69),muted=Color.FromArgb(75,94,122);

  sealed class Target {
   public DiskTools.Disk Disk;public DiskTools.Volume Volume;public string FileSystem;
   /// <summary>
   /// Size is shown in GiB with one decimal: 16106127360 bytes divides by 1024 three times to 15.0.
   /// </summary>
   public override string ToString(){return $"{Volume.Letter}  ·  {FileSystem}  ·  {Disk.Model}  ·  {Volume.Bytes/1024.0/1024/1024:F1} ГиБ";}
  }

  internal WriterWindow(){
   Text="LanteDor USB";Icon=Icon.ExtractAssociatedIcon(Application.ExecutablePath);AutoScaleMode=AutoScaleMode.Dpi;ClientSize=new Size(568,377);FormBorderStyle=FormBorderStyle.FixedSingle;MaximizeBox=false;
   StartPosition=FormStartPosition.CenterScreen;BackColor=Color.White;Font=new Font("Segoe UI",10);ForeColor=navy;
   Panel header=new Panel{BackColor=navy,Dock=DockStyle.Top,Height=96};
   header.Controls.Add(new PictureBox{Image=Icon.ToBitmap(),SizeMode=PictureBoxSizeMode.Zoom,Location=new Point(25,24),Size=new Size(48,48)});
   header.Controls.Add(LabelAt("LanteDor USB",88,19,450,38,Color.White,21,true));
   header.Controls.Add(LabelAt("Загрузочный носитель Windows  ·  UEFI",90,57,440,25,Color.FromArgb(178,214,245),10));
   Controls.Add(header);
   Controls.Add(LabelAt("Образ Windows",26,112,380,22,navy,10,true));
   imagePath.SetBounds(26,138,394,31);imagePath.ReadOnly=true;imagePath.BackColor=Color.FromArgb(246,249,254);Controls.Add(imagePath);
   selectImage=ButtonAt("Выбрать ISO",430,134,112,32,false);
   selectImage.Click+=(_,__)=>{using(var dialog=new OpenFileDialog{Filter="Образ Windows (*.iso)|*.iso",CheckFileExists=true}){if(dialog.ShowDialog(this)==DialogResult.OK)imagePath.Text=dialog.FileName;}SetReady();};
   Controls.Add(selectImage);
   Controls.Add(LabelAt("Внешний носитель",26,181,355,22,navy,10,true));
   targets.DropDownStyle=ComboBoxStyle.DropDownList;targets.SetBounds(26,205,394,32);
   targets.SelectedIndexChanged+=(_,__)=>SetReady();Controls.Add(targets);
   // Refresh and the first Shown event both run LoadTargets, so the list is filled once the window
   // appears.
   refresh=ButtonAt("Обновить",430,202,112,32,false);refresh.Click+=async(_,__)=>await LoadTargets();Controls.Add(refresh);
   status=LabelAt("Подключите внешний USB-диск (FAT32, NTFS, exFAT и др.).",26,248,516,45,muted,10);Controls.Add(status);
   bar.SetBounds(26,297,516,7);Controls.Add(bar);
   // The same button both starts a write and, while one is running, cancels it; see Write.
   write=ButtonAt("Записать образ",362,322,180,36,true);write.Enabled=false;write.Click+=Write;Controls.Add(write);
   Shown+=async(_,__)=>await LoadTargets();
   // While an operation exists, closing only requests cancellation and keeps the window open; the
   // user closes it again after Write's cleanup clears the operation.
   FormClosing+=(_,e)=>{if(operation!=null){operation.Cancel();e.Cancel=true;}};
  }

  Label LabelAt(string value,int x,int y,int width,int height,Color color,float size,bool bold=false){
   var label=new Label{Text=value,ForeColor=color};label.Font=new Font("Segoe UI",size,bold?FontStyle.Bold:FontStyle.Regular);label.SetBounds(x,y,width,height);return label;
  }

  Button ButtonAt(string value,int x,int y,int width,int height,bool primary){
   var button=new Button{Text=value,FlatStyle=FlatStyle.Flat,UseVisualStyleBackColor=false};
   button.BackColor=primary?Color.FromArgb(30,86,203):Color.FromArgb(236,243,254);button.ForeColor=primary?Color.White:navy;button.Cursor=Cursors.Hand;button.FlatAppearance.BorderSize=0;button.SetBounds(x,y,width,height);return button;
  }

  async System.Threading.Tasks.Task LoadTargets(){
   refresh.Enabled=false;targets.Enabled=false;targets.Items.Clear();status.Text="Ищем внешние носители…";
   try{
    var found=await System.Threading.Tasks.Task.Run(()=>{
     var inventory=DiskTools.ReadInventory();
     // Inner join: a disk appears once per lettered volume it carries, and disks rejected by
     // CanOverwrite contribute nothing.
     return (from disk in inventory.Disks where DiskTools.CanOverwrite(disk) join volume in inventory.Volumes on disk.Number equals volume.DiskNumber where volume.Letter!=null select new Target{
      Disk=disk,Volume=volume,FileSystem=WindowsMedia.FileSystem(volume)??"?"
     }).ToArray();
    });
    // The scan runs off the UI thread, so the window may have been closed by the time it finishes;
    // touching disposed controls would throw.
    if(IsDisposed)return;
    targets.Items.AddRange(found);status.Text=found.Length==0?"Внешние тома с буквой диска не найдены. Подключите USB-диск и нажмите «Обновить».":"Выберите ISO и внешний том. FAT32 должен быть пустым; другие файловые системы будут преобразованы в FAT32 после отдельного подтверждения.";
   }catch(Exception exception){if(!IsDisposed)status.Text="Не удалось проверить диски. "+exception.Message;}
   finally{if(!IsDisposed){refresh.Enabled=true;targets.Enabled=true;SetReady();}}
  }

  /// <summary>
  /// The write button stays as it is during an operation because it then serves as the cancel
  /// button.
  /// </summary>
  void SetReady(){if(operation==null)write.Enabled=targets.SelectedItem is Target && !string.IsNullOrEmpty(imagePath.Text);}

  async void Write(object sender,EventArgs args){
   if(operation!=null){operation.Cancel();return;}
   var target=targets.SelectedItem as Target;if(target==null)return;
   var path=imagePath.Text;
   // An existing FAT32 volume only gets this simple question; other file systems are confirmed
   // later inside WindowsMedia.Write through ConfirmErase, which demands the typed phrase.
   if(target.FileSystem == "FAT32" && MessageBox.Show(this,"Записать установщик Windows на "+target.Volume.Letter+"\n"+target.Disk.Model+"?","LanteDor USB",MessageBoxButtons.OKCancel,MessageBoxIcon.Question,MessageBoxDefaultButton.Button2)!=DialogResult.OK)return;
   bar.Value=0;refresh.Enabled=targets.Enabled=selectImage.Enabled=false;write.Text="Отменить";operation=new CancellationTokenSource();
   int last=-1;string message=null;
   // The Progress object is created on the UI thread, so its callback runs there and may update
   // controls.
   var report=new Progress<(string label,int percent)>(p=>{status.Text=p.label;bar.Value=p.percent;});
   try{
    await System.Threading.Tasks.Task.Run(()=>WindowsMedia.Write(path,target.Disk,target.Volume,operation.Token,(label,percent)=>{
     // Repeated identical reports from the copy loop are dropped on the worker thread so the UI
     // queue is not flooded; last and message are only touched by that thread.
     if(percent==last && label==message)return;
     last=percent;message=label;
     ((IProgress<(string label,int percent)>)report).Report((label,percent));
    },ConfirmErase));
    bar.Value=100;status.Text="Готово. Файлы проверены. Носитель можно извлечь.";
   }catch(OperationCanceledException){status.Text="Запись отменена. Перед повтором очистите недописанные файлы.";}
   catch(Exception exception){status.Text=exception.Message;}
   finally{operation.Dispose();operation=null;refresh.Enabled=targets.Enabled=true;selectImage.Enabled=true;write.Text="Записать образ";SetReady();}
  }
 }

 static class Paths {
  internal static string AppDir=>AppDomain.CurrentDomain.BaseDirectory;
 }

 static class WindowsMedia {
  /// <summary>
  /// Any I/O or access failure while reading the drive format counts as not FAT32, which makes
  /// Write take the formatting path.
  /// </summary>
  internal static bool IsFat32(DiskTools.Volume volume){
   try{return volume.Letter!=null && new DriveInfo(volume.Letter).DriveFormat=="FAT32";}
   catch(IOException){return false;}catch(UnauthorizedAccessException){return false;}
  }

  /// <summary>
  /// Null means the volume has no letter; a blank format name or an I/O, argument or access failure
  /// is reported as "RAW".
  /// </summary>
  internal static string FileSystem(DiskTools.Volume volume){
   try{
    if(volume.Letter==null)return null;
    var name=new DriveInfo(volume.Letter).DriveFormat;
    return string.IsNullOrWhiteSpace(name)?"RAW":name;
   }catch(IOException){return "RAW";}catch(ArgumentException){return "RAW";}catch(UnauthorizedAccessException){return "RAW";}
  }

  internal static long Fat32Capacity(DiskTools.Volume volume){
   var layout=Fat32Formatter.Calculate(volume.Bytes,512);
   // Usable space is clusters times sectors per cluster times sector size; for example 1,000,000
   // clusters of 8 sectors of 512 bytes give 4,096,000,000 bytes.
   return layout.Clusters*layout.ClusterSectors*layout.Sector;
  }

  /// <summary>
  /// Compares a fresh volume listing with the snapshot by path, disk, offset, size and letter, so a
  /// replugged or repartitioned device stops the format.
  /// </summary>
  static void RequireFormattable(DiskTools.Disk disk,DiskTools.Volume volume,string iso){
   DiskTools.Validate(disk,true,iso);
   if(volume.DiskNumber!=disk.Number)throw new IOException("Том не принадлежит выбранному диску.");
   var current=DiskTools.Volumes().FirstOrDefault(v=>v.Path==volume.Path);
   if(current==null || current.DiskNumber!=disk.Number || current.Offset!=volume.Offset || current.Bytes!=volume.Bytes || current.Letter!=volume.Letter)throw new IOException("Разметка или буква тома изменились. Нажмите «Обновить» и выберите том заново.");
  }

  /// <summary>
  /// The formatted volume is matched by disk, offset and size rather than path or letter, since
  /// those may change after formatting. Thirty tries 500 ms apart give the 15 seconds named in the
  /// message.
  /// </summary>
  static DiskTools.Volume WaitForFat32(DiskTools.Disk disk,DiskTools.Volume formatted){
   for(int i=0;i<30;i++){
    var v=DiskTools.Volumes().FirstOrDefault(x=>x.DiskNumber==disk.Number && x.Offset==formatted.Offset && x.Bytes==formatted.Bytes && x.Letter!=null);
    if(v!=null && IsFat32(v))return v;
    System.Threading.Thread.Sleep(500);
   }
   throw new IOException("FAT32 создана, но Windows не смонтировала том с буквой диска за 15 секунд. Переподключите носитель и повторите запись: форматирование больше не потребуется.");
  }

  static DiscUtils.DiscFileSystem OpenImage(Stream source){
   // Detect reads from the stream, so the position is reset before each following read. UDF is
   // tried first, ISO 9660 second.
   if(DiscUtils.Udf.UdfReader.Detect(source)){source.Position=0;return new DiscUtils.Udf.UdfReader(source);}
   source.Position=0;if(!DiscUtils.Iso9660.CDReader.Detect(source))throw new IOException("Не удалось распознать файловую систему ISO.");
   source.Position=0;return new DiscUtils.Iso9660.CDReader(source,true,true);
  }

  /// <summary>
  /// Lazily yields file entries depth-first; nothing runs until Write enumerates it. Nesting past
  /// 64 levels, reparse points and names rejected by RelativePath all throw, and cancellation is
  /// checked at every entry.
  /// </summary>
  static System.Collections.Generic.IEnumerable<string> ImageFiles(DiscUtils.DiscFileSystem image,string directory,int depth,System.Threading.CancellationToken stop){
   if(depth>64)throw new IOException("В образе слишком глубокая вложенность папок.");
   foreach(var entry in image.GetFileSystemEntries(directory)){
    stop.ThrowIfCancellationRequested();
    RelativePath(entry);
    var attributes=image.GetAttributes(entry);
    if((attributes&FileAttributes.ReparsePoint)!=0)throw new IOException("В образе обнаружена ссылка на другой файл.");
    if((attributes&FileAttributes.Directory)==0)yield return entry;
    else foreach(var child in ImageFiles(image,entry,depth+1,stop))yield return child;
   }
  }

  /// <summary>
  /// Strips leading backslashes, so "\sources\boot.wim" becomes "sources\boot.wim". Any empty
  /// segment, a segment ending in a dot or space, or one holding a character invalid in file names
  /// throws, so every result stays under the target root when combined with it.
  /// </summary>
  static string RelativePath(string path){
   var relative=path.TrimStart('\\');
   var invalid=Path.GetInvalidFileNameChars();
   if(relative.Split('\\').Any(part=>part.Length==0 || part.EndsWith(".") || part.EndsWith(" ") || part.IndexOfAny(invalid)>=0))throw new IOException("В образе обнаружено недопустимое имя файла.");
   return relative;
  }

  internal static void Write(string iso,DiskTools.Disk disk,DiskTools.Volume volume,System.Threading.CancellationToken stop,Action<string,int> progress,Func<string,bool> confirmErase){
   if(!string.Equals(Path.GetExtension(iso),".iso",StringComparison.OrdinalIgnoreCase))throw new IOException("Выберите файл Windows ISO.");
   DiskTools.Validate(disk,true,iso);
   var letter=volume.Letter;var root=volume.Path.EndsWith("\\",StringComparison.Ordinal)?volume.Path:volume.Path+"\\";DiskTools.RequirePathOnDisk(letter,disk);
   bool needsFormat=!IsFat32(volume);
   // A FAT32 volume is used in place only when it holds nothing but the two system folders Windows
   // creates on its own.
   if(!needsFormat && Directory.EnumerateFileSystemEntries(root).Any(path=>
    !string.Equals(Path.GetFileName(path),"System Volume Information",StringComparison.OrdinalIgnoreCase) &&
    !string.Equals(Path.GetFileName(path),"$RECYCLE.BIN",StringComparison.OrdinalIgnoreCase)))
    throw new IOException("Раздел FAT32 должен быть пустым. Освободите его или выберите другой носитель.");
   progress("Открываем образ…",0);
   using(FileStream source=File.OpenRead(iso))
   using(var image=OpenImage(source))
   {
    string[] installs={"install.wim","install.esd","install.swm"};
    // At least the UEFI x64 boot loader, boot.wim and one of the install image variants must be
    // present.
    if(!image.FileExists(@"efi\boot\bootx64.efi") || !image.FileExists(@"sources\boot.wim") || !installs.Any(name=>image.FileExists(@"sources\"+name)))throw new IOException("В образе отсутствуют файлы установщика Windows x64 для UEFI.");
    var files=ImageFiles(image,@"\",0,stop).Select(path=>new{Path=RelativePath(path),File=image.GetFileInfo(path)}).ToArray();
    // FAT32 names are case-insensitive, so two image paths differing only in case would collide on
    // the target.
    if(files.Select(file=>file.Path).Distinct(StringComparer.OrdinalIgnoreCase).Count()!=files.Length)throw new IOException("В образе есть повторяющиеся имена файлов.");
    // 0xffffffff bytes is the largest file FAT32 can store.
    if(files.Any(file=>file.File.Length>0xffffffffL))throw new IOException("В ISO есть файл больше 4 ГиБ. Используйте образ с разделённым install.wim, например образ LanteDor.");
    long required=files.Sum(file=>file.File.Length);if(required==0)throw new IOException("Образ пуст.");
    if(needsFormat){
     string currentFileSystem=FileSystem(volume)??"не определена";
     long capacity;
     try{capacity=Fat32Capacity(volume);}
     catch(IOException exception){throw new IOException("Том "+volume.Letter+" ("+currentFileSystem+") нельзя подготовить как загрузочный FAT32: "+exception.Message);}
     // Both this check and the later free-space check demand 32 MiB beyond the image total: a 4
     // GiB image needs 4.03 GiB.
     if(capacity<required+32L*1024*1024)throw new IOException($"Том {volume.Letter} ({currentFileSystem}) слишком мал: после создания FAT32 доступно {capacity/1024.0/1024/1024:F1} ГиБ, образу нужно {(required+32L*1024*1024)/1024.0/1024/1024:F1} ГиБ.");
     // Checked before showing the dialog and again after it, because the user may take any amount
     // of time and the volume may change meanwhile.
     RequireFormattable(disk,volume,iso);
     string confirmation=$"Том {volume.Letter} ({currentFileSystem}, {volume.Bytes/1024.0/1024/1024:F1} ГиБ)\n"+
      $"Диск {disk.Number}: {disk.Model}, серийный номер {disk.Serial}, {disk.Bus}";
     if(confirmErase==null || !confirmErase(confirmation))throw new IOException("Удаление данных не подтверждено. Носитель не изменён.");
     RequireFormattable(disk,volume,iso);
     progress("Создаём FAT32 на выбранном томе…",0);
     // Formatting percent is divided by ten, so it fills only the first tenth of the bar.
     DiskTools.FormatFat32(disk,volume,stop,percent=>progress("Создаём FAT32 на выбранном томе…",percent/10));
     // The path, letter and root are taken again from the newly mounted volume before copying.
     volume=WaitForFat32(disk,volume);letter=volume.Letter;root=volume.Path.EndsWith("\\",StringComparison.Ordinal)?volume.Path:volume.Path+"\\";DiskTools.RequirePathOnDisk(letter,disk);
    }
    if(new DriveInfo(letter).AvailableFreeSpace < required+32L*1024*1024)throw new IOException("На носителе недостаточно свободного места.");
    DiskTools.Validate(disk,true,iso);
    var buffer=new byte[1024*1024];long copied=0;
    foreach(var file in files){
     stop.ThrowIfCancellationRequested();
     string target=Path.Combine(root,file.Path);Directory.CreateDirectory(Path.GetDirectoryName(target));
     byte[] hash;
     // CreateNew makes the copy fail if a file already exists rather than overwrite it. The hash
     // is computed over the same bytes as they are written.
     using(var input=file.File.OpenRead())using(var output=new FileStream(target,FileMode.CreateNew,FileAccess.Write,FileShare.None)){
      using(var sha=System.Security.Cryptography.SHA256.Create()){
      int read;
      // Each file is read twice, once to copy and once to verify, so progress is measured against
      // twice the total: after all copying, copied equals required and the bar shows 50.
      while((read=input.Read(buffer,0,buffer.Length))!=0){stop.ThrowIfCancellationRequested();output.Write(buffer,0,read);sha.TransformBlock(buffer,0,read,null,0);copied+=read;progress("Копируем и проверяем файлы…",(int)(copied*100/(required*2)));}
      // Flush(true) pushes the data to the device before the file is reopened for verification.
      sha.TransformFinalBlock(new byte[0],0,0);hash=sha.Hash;output.Flush(true);
     }
     }
     using(var check=File.OpenRead(target)){using(var sha=System.Security.Cryptography.SHA256.Create()){
      int read;
      while((read=check.Read(buffer,0,buffer.Length))!=0){
       stop.ThrowIfCancellationRequested();sha.TransformBlock(buffer,0,read,null,0);copied+=read;progress("Копируем и проверяем файлы…",(int)(copied*100/(required*2)));
      }
      // The reread hash must match the one computed while writing; a mismatch stops the whole
      // write at that file.
      sha.TransformFinalBlock(new byte[0],0,0);if(!sha.Hash.SequenceEqual(hash))throw new IOException("Контрольная сумма не совпала: "+file.Path);
     }}
    }
   }
  }
 }
}
