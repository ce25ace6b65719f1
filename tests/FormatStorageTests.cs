/*
 * Tests for S.M.A.R.T. report text and FAT32 formatting, each using hand-filled byte buffers or a
 * temporary file. ATA and NVMe buffers are filled at fixed offsets and checked against the
 * expected report lines. A formatted 64 MiB image is checked by the external fsck.fat tool, and
 * Calculate is checked to refuse unsupported sizes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;
namespace LanteDor {
public class FormatStorageTests {
 [Fact] public void AtaMarksReachedThresholdsAndNamesVendorAttributes()
 {
  var data=new byte[362];var limits=new byte[362];
  // The entry at byte 2 has id 5, current 36, worst 100 and raw value 3. Its threshold entry holds
  // 36, and current ≤ threshold triggers the mark.
  data[2]=5;data[5]=36;data[6]=100;data[7]=3;limits[2]=5;limits[3]=36;
  // The next entry, 12 bytes later, has id 0xFA with no threshold entry.
  data[14]=250;data[17]=90;data[18]=80;
  var s=SmartReport.Ata(data,limits);
  Assert.Contains("05 · Переназначенные секторы · 36 / 100 / 36 · 3 (0x000000000003) · ПОРОГ ДОСТИГНУТ",s);
  Assert.Contains("FA · Атрибут производителя · 90 / 80 / нет данных",s);
  Assert.Throws<IOException>(()=>SmartReport.Ata(new byte[361],null));
 }
 [Fact] public void NvmeLogShowsWarningsTemperatureAndBytes()
 {
  // 300 K − 273.15 = 26.85, printed as 26,9. 2097 data units × 512 000 bytes = 1073664000 bytes,
  // which is 1,00 GiB.
  var log=new byte[512];log[0]=0x05;BitConverter.GetBytes((ushort)300).CopyTo(log,1);BitConverter.GetBytes(2097).CopyTo(log,32);
  var s=SmartReport.Nvme(log);
  Assert.Contains("Недостаточно резервной ёмкости",s);Assert.Contains("Надёжность носителя снижена",s);Assert.DoesNotContain("только чтения",s);
  Assert.Contains("Температура накопителя: 26,9 °C",s);Assert.Contains("Прочитано данных: 1,00 ГиБ (1073664000 байт)",s);
 }
 [Fact] public void NvmeDescriptorTakesTheLogAsTheQueryAsksIt()
 {
  // With both leading int fields set to 48, the log spans bytes 48 through 559, so 560 bytes is
  // just enough.
  var reply=SmartReport.NvmeQuery();BitConverter.GetBytes(48).CopyTo(reply,0);BitConverter.GetBytes(48).CopyTo(reply,4);reply[48]=0x7;reply[559]=0x9;
  var log=SmartReport.NvmeDescriptor(reply,560);
  Assert.Equal(512,log.Length);Assert.Equal(0x7,log[0]);Assert.Equal(0x9,log[511]);
  Assert.Throws<IOException>(()=>SmartReport.NvmeDescriptor(reply,559));
 }
 [Fact] public void FormattedVolumePassesFsck()
 {
  var path=Path.GetTempFileName();
  try{
   using(var stream=new FileStream(path,FileMode.Create)){stream.SetLength(64L*1048576);Fat32Formatter.Format(stream,stream.Length,512,2048,CancellationToken.None,null);}
   // The -n flag makes the check read-only, and the output is shown if the exit code is not zero.
   using(var fsck=Process.Start(new ProcessStartInfo("fsck.fat","-n "+path){UseShellExecute=false,RedirectStandardOutput=true})){
    var output=fsck.StandardOutput.ReadToEnd();fsck.WaitForExit();Assert.True(fsck.ExitCode==0,output);
   }
  }finally{File.Delete(path);}
 }
 [Fact] public void CalculateRefusesUnsupportedSizes()
 {
  // Refused cases: one sector below 64 MiB, a size that is not a whole number of sectors, and
  // 1024-byte sectors.
  Assert.Throws<IOException>(()=>Fat32Formatter.Calculate(64L*1048576-512,512));
  Assert.Throws<IOException>(()=>Fat32Formatter.Calculate(64L*1048576+100,512));
  Assert.Throws<IOException>(()=>Fat32Formatter.Calculate(64L*1048576,1024));
 }
}
}
