/*
 * Builds an empty FAT32 volume on a writable, seekable stream, and turns raw ATA and NVMe SMART
 * data into Russian-language text reports. Fat32Formatter.Calculate derives cluster size, FAT
 * length and cluster count from the volume size. Format runs that check first, zeroes the metadata
 * area, then writes boot sectors, FSInfo, FAT heads and a label entry at fixed offsets. On the
 * SMART side, NvmeQuery builds a request buffer, NvmeDescriptor pulls the 512-byte health log out
 * of the reply, and Nvme formats it. Ata formats a 362-byte attribute table, with optional
 * thresholds.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
namespace LanteDor
{
static class Fat32Formatter
{
 /// <summary>
 /// DataOffset is the 32 reserved sectors plus both FAT copies; with FatSectors 1024 and 512-byte
 /// sectors it is (32+2048)*512 = 1,064,960 bytes.
 /// </summary>
 internal sealed class Layout{public int Sector;public int ClusterSectors;public uint Total;public uint FatSectors;public uint Clusters;public long DataOffset{get{return(32L+2L*FatSectors)*Sector;}}}
 public static Layout Calculate(long bytes,int sector)
 {
  if(sector!=512&&sector!=4096)throw new IOException("Поддерживаются секторы 512 или 4096 байт.");
  if(bytes<64L*1048576||bytes/sector>uint.MaxValue||bytes%sector!=0)throw new IOException("Размер тома FAT32 вне поддерживаемого диапазона (от 64 МиБ, до 2 ТиБ при секторе 512).");
  uint total=(uint)(bytes/sector);
  int cluster=(32*1024)/sector;
  while(cluster>1&&(total-32L)/cluster<65536*2L)cluster/=2;
  // Sizes the FAT for one 4-byte entry per cluster plus two reserved entries, rounded up to whole
  // sectors. For 64 MiB: (131040+2)*4 = 524168 bytes, which gives 1024 sectors. Space taken by the
  // FATs is ignored here, so the next lines recount.
  uint fat=(uint)(((total-32L)/cluster+2)*4+sector-1)/(uint)sector;
  // The 64 MiB example gives (131072-32-2048)/1 = 128992 clusters.
  uint clusters=(uint)((total-32L-2L*fat)/cluster);
  // Rejects cluster counts too small or too large for FAT32, and any FAT too short to hold an
  // entry for every cluster plus two.
  if(clusters<65525||clusters>=0x0FFFFFF5||(long)fat*sector<(clusters+2L)*4)throw new IOException("Нельзя сформировать корректную FAT32 для этого размера.");
  return new Layout{Sector=sector,ClusterSectors=cluster,Total=total,FatSectors=fat,Clusters=clusters};
 }
 static void W16(byte[]a,int at,int n){Buffer.BlockCopy(BitConverter.GetBytes((ushort)n),0,a,at,2);}
 static void W32(byte[]a,int at,uint n){Buffer.BlockCopy(BitConverter.GetBytes(n),0,a,at,4);}
 /// <summary>
 /// Copies s.Length bytes, which matches the ASCII byte count only for ASCII text.
 /// </summary>
 static void Text(byte[]a,int at,string s){Buffer.BlockCopy(Encoding.ASCII.GetBytes(s),0,a,at,s.Length);}
 public static void Format(Stream stream,long bytes,int sector,uint hiddenSectors,CancellationToken stop,Action<int>progress)
 {
  var layout=Calculate(bytes,sector);stop.ThrowIfCancellationRequested();
  if(!stream.CanSeek||!stream.CanWrite)throw new IOException("Том недоступен для записи.");
  // metaEnd also covers the first data cluster, which is the root directory. Zeroing it keeps
  // stale bytes from reading as directory entries.
  long metaEnd=layout.DataOffset+(long)layout.ClusterSectors*sector;var buf=new byte[1024*1024];
  // Zeroing reports progress from 0 to 90. The remaining writes are small, so progress jumps to
  // 100 at the end.
  stream.Position=0;for(long off=0;off<metaEnd;){stop.ThrowIfCancellationRequested();int n=(int)Math.Min(buf.Length,metaEnd-off);stream.Write(buf,0,n);off+=n;if(progress!=null)progress((int)(off*90/metaEnd));}
  // Boot sector fields: 32 reserved sectors, 2 FATs, media 0xF8, root cluster 2, FSInfo at sector
  // 1 and backup boot at sector 6. The serial is the low 32 bits of the current UTC ticks.
  var boot=new byte[sector];boot[0]=0xEB;boot[1]=0x58;boot[2]=0x90;Text(boot,3,"MSWIN4.1");W16(boot,11,sector);boot[13]=(byte)layout.ClusterSectors;W16(boot,14,32);boot[16]=2;boot[21]=0xF8;W16(boot,24,63);W16(boot,26,255);W32(boot,28,hiddenSectors);W32(boot,32,layout.Total);W32(boot,36,layout.FatSectors);W32(boot,44,2);W16(boot,48,1);W16(boot,50,6);boot[64]=0x80;boot[66]=0x29;W32(boot,67,(uint)DateTime.UtcNow.Ticks);Text(boot,71,"LANTEDOR   ");Text(boot,82,"FAT32   ");boot[510]=0x55;boot[511]=0xaa;
  // The free count is Clusters-1 because cluster 2 is taken by the root, and the next-free hint is
  // cluster 3.
  var fs=new byte[sector];W32(fs,0,0x41615252);W32(fs,484,0x61417272);W32(fs,488,layout.Clusters-1);W32(fs,492,3);W32(fs,508,0xAA550000);
  Action<long,byte[]> write=delegate(long at,byte[]b){stream.Position=at;stream.Write(b,0,b.Length);};
  // Backups go at sectors 6 and 7, matching the backup-boot field written at offset 50.
  write(0,boot);write(6L*sector,boot);write(1L*sector,fs);write(7L*sector,fs);
  // Entries 0 and 1 are reserved. Entry 2 marks the root directory cluster as the end of its
  // chain.
  var fat=new byte[sector];W32(fat,0,0x0FFFFFF8);W32(fat,4,0x0FFFFFFF);W32(fat,8,0x0FFFFFFF);
  // Both FAT copies get the same head. The second copy starts FatSectors after the first.
  write(32L*sector,fat);write((32L+layout.FatSectors)*sector,fat);
  // Attribute 0x08 makes the first root entry the volume label, matching the label in the boot
  // sector.
  var dot=new byte[sector];Text(dot,0,"LANTEDOR   ");dot[11]=0x08;
  write(layout.DataOffset,dot);
  // Reports 100 only after Flush returns.
  stream.Flush();if(progress!=null)progress(100);
 }
}
static class SmartReport
{
 /// <summary>
 /// Labels for known attribute IDs. Any other ID is shown with a generic vendor label.
 /// </summary>
 static readonly System.Collections.Generic.Dictionary<int,string>AtaNames=new System.Collections.Generic.Dictionary<int,string>{{1,"Ошибки чтения"},{2,"Производительность"},{3,"Время раскрутки"},{4,"Запуски и остановки шпинделя"},{5,"Переназначенные секторы"},{7,"Ошибки позиционирования"},{8,"Скорость позиционирования"},{9,"Наработка"},{10,"Повторные раскрутки"},{11,"Повторная калибровка"},{12,"Циклы питания"},{170,"Резервные блоки SSD"},{171,"Ошибки программирования SSD"},{172,"Ошибки стирания SSD"},{173,"Циклы стирания SSD"},{174,"Неожиданные отключения питания"},{175,"Ошибки защиты питания"},{177,"Выравнивание износа SSD"},{179,"Использованные резервные блоки"},{181,"Сбои программирования"},{182,"Сбои стирания"},{183,"Изменения режима SATA"},{184,"Ошибки сквозной передачи"},{187,"Неисправимые ошибки"},{188,"Тайм-ауты команд"},{189,"Записи вне допустимой высоты"},{190,"Температура воздушного потока"},{191,"Удары и вибрации"},{192,"Аварийные парковки"},{193,"Циклы парковки головок"},{194,"Температура"},{195,"Аппаратная коррекция ошибок"},{196,"Попытки переназначения"},{197,"Нестабильные секторы"},{198,"Неисправимые секторы"},{199,"Ошибки интерфейса CRC"},{202,"Ресурс SSD (показатель производителя)"},{220,"Смещение дисков"},{222,"Время движения головок"},{223,"Повторные чтения/записи"},{225,"Циклы загрузки головок"},{226,"Время работы под нагрузкой"},{230,"Износ/ресурс SSD"},{231,"Ресурс SSD (показатель производителя)"},{232,"Резерв SSD (показатель производителя)"},{233,"Износ носителя SSD"},{241,"Записанные блоки"},{242,"Прочитанные блоки"},{254,"Срабатывания защиты от падения"}};
 static readonly System.Globalization.CultureInfo Ru=System.Globalization.CultureInfo.GetCultureInfo("ru-RU");
 internal static string Ata(byte[]data,byte[]thresholds)
 {
  if(data==null||data.Length<362)throw new IOException("Неполный блок атрибутов ATA SMART.");
  var limits=new System.Collections.Generic.Dictionary<byte,byte>();
  // Reads the threshold table with the same 30 slots of 12 bytes from offset 2, giving id then
  // threshold. Empty slots are skipped, and a repeated id keeps its last value.
  if(thresholds!=null&&thresholds.Length>=362)for(int o=2;o<362;o+=12)if(thresholds[o]!=0)limits[thresholds[o]]=thresholds[o+1];
  var s=new System.Text.StringBuilder("АТРИБУТЫ ATA SMART\r\nID · Показатель · Текущее / худшее / порог · Исходное значение\r\n");int n=0;
  // In each slot the current value is at +3, the worst at +4, and the 6-byte raw value at +5..+10
  // is assembled little-endian. The row is flagged once current ≤ a nonzero threshold, for example
  // current 10 with threshold 10.
  for(int o=2;o<362;o+=12){byte id=data[o];if(id==0)continue;n++;string name;string label=AtaNames.TryGetValue(id,out name)?name:"Атрибут производителя";ulong raw=0;for(int k=0;k<6;k++)raw|=(ulong)data[o+5+k]<<(8*k);byte limit;bool known=limits.TryGetValue(id,out limit)&&limit>0;s.Append(id.ToString("X2")).Append(" · ").Append(label).Append(" · ").Append(data[o+3]).Append(" / ").Append(data[o+4]).Append(" / ").Append(known?limit.ToString():"нет данных").Append(" · ").Append(raw.ToString(Ru)).Append(" (0x").Append(raw.ToString("X12")).Append(')');if(known&&data[o+3]<=limit)s.Append(" · ПОРОГ ДОСТИГНУТ");s.AppendLine();}
  if(n==0)s.AppendLine("Контроллер не передал атрибуты.");
  s.AppendLine("Исходные значения и единицы ATA зависят от производителя. Значения разных моделей напрямую не сравниваются.");return s.ToString();}
 internal static byte[] NvmeQuery()
 {
  // The 40 at offset 24 and 512 at 28 are the same offset and length NvmeDescriptor checks.
  // 8+40+512 = 560 bytes.
  var o=new byte[560];Put(o,0,50);Put(o,8,3);Put(o,12,2);Put(o,16,2);Put(o,24,40);Put(o,28,512);return o;
 }
 static void Put(byte[]data,int offset,int value)
 {
  Array.Copy(BitConverter.GetBytes(value),0,data,offset,4);
 }
 internal static byte[] NvmeDescriptor(byte[]data,int returned)
 {
  // Offsets 8 and 12 must hold the 3 and 2 that NvmeQuery wrote.
  if(data==null||returned<48||returned>data.Length||BitConverter.ToUInt32(data,0)!=48||BitConverter.ToUInt32(data,4)!=48||BitConverter.ToUInt32(data,8)!=3||BitConverter.ToUInt32(data,12)!=2)throw new IOException("Некорректный ответ журнала NVMe.");
  uint dataOffset=BitConverter.ToUInt32(data,24),dataLength=BitConverter.ToUInt32(data,28);
  // The data offset counts from byte 8, and the whole range must fit in the returned bytes. Offset
  // 40 with length 512 needs at least 560 returned bytes.
  if(dataOffset<40||dataLength<512||8UL+dataOffset+dataLength>(ulong)returned)throw new IOException("Неполные данные журнала NVMe.");
  // Only the first 512 bytes are kept, even when dataLength is larger.
  var log=new byte[512];Array.Copy(data,checked((int)(8+dataOffset)),log,0,512);return log;
 }
 static System.Numerics.BigInteger Counter(byte[] data,int offset)
 {
  // The 17th byte stays zero, so BigInteger reads the 16 little-endian bytes as unsigned.
  var le=new byte[17];Array.Copy(data,offset,le,0,16);return new System.Numerics.BigInteger(le);
 }
 static string Temperature(ushort kelvin)
 {
  // 0 and 0xFFFF mean no reading. 300 K prints as 26,9 °C in ru-RU formatting.
  return(kelvin==0||kelvin==0xFFFF)?"нет данных":(kelvin-273.15).ToString("F1",Ru)+" °C";
 }
 internal static string Nvme(byte[]data)
 {
  // Bits 0–4 get named lines, and any of bits 5–7 are shown as a raw mask.
  if(data==null||data.Length<512)throw new IOException("Неполный журнал здоровья NVMe.");var s=new StringBuilder("ЖУРНАЛ ЗДОРОВЬЯ NVMe\r\n");byte w=data[0];s.AppendLine("Критические предупреждения: "+(w==0?"нет":"есть")+" (0x"+w.ToString("X2")+")");string[] flags={"Недостаточно резервной ёмкости","Температура вышла за допустимый порог","Надёжность носителя снижена","Носитель переведён в режим только чтения","Сбой резервирования энергозависимой памяти"};for(int i=0;i<flags.Length;i++)if((w&(1<<i))!=0)s.AppendLine("  • "+flags[i]);if((w&0xE0)!=0)s.AppendLine("  • Дополнительные флаги предупреждений: 0x"+(w&0xE0).ToString("X2"));
  s.AppendLine("Температура накопителя: "+Temperature(BitConverter.ToUInt16(data,1)));s.AppendLine("Доступный резерв: "+data[3]+" %; порог резерва: "+data[4]+" %");s.AppendLine("Израсходованный ресурс: "+data[5]+" % (оценка производителя)");if(data[5]>=100)s.AppendLine("Расчётный ресурс исчерпан; это не является самостоятельным подтверждением отказа.");
  // Sixteen-byte counters start at offset 32. The first two count units of 512000 bytes, so a
  // value of 1000 prints as 0,48 ГиБ (512000000 bytes).
  string[] names={"Прочитано данных","Записано данных","Команды чтения","Команды записи","Занятость контроллера, минут","Циклы питания","Наработка, часов","Небезопасные отключения","Неисправимые ошибки данных","Записи в журнале ошибок"};for(int i=0;i<names.Length;i++){var v=Counter(data,32+i*16);s.Append(names[i]).Append(": ");if(i<2){var bytes=v*512000;s.Append(((double)bytes/1073741824.0).ToString("F2",Ru)).Append(" ГиБ (").Append(bytes.ToString(Ru)).Append(" байт)");}else s.Append(v.ToString(Ru));s.AppendLine();}
  // Up to eight sensors sit at offsets 200–214. Empty ones are skipped, but numbering still
  // follows the slot.
  s.AppendLine("Работа при повышенной температуре, минут: "+BitConverter.ToUInt32(data,192));s.AppendLine("Работа при критической температуре, минут: "+BitConverter.ToUInt32(data,196));for(int i=0;i<8;i++){ushort k=BitConverter.ToUInt16(data,200+i*2);if(k==0||k==0xFFFF)continue;s.AppendLine("Датчик температуры "+(i+1)+": "+Temperature(k));}return s.ToString();
 }
 internal static string Health(ushort health)
 {
  // Any value other than 0, 1 or 2 maps to the undetermined text.
  switch(health){case 0:return "Исправен по оценке Windows";case 1:return "Предупреждение";case 2:return "Неисправен по оценке Windows";default:return "Состояние не определено";}
 }
}
}
