/*
 * Writes the installer's embedded brand.ico into the client executable as icon resources, saves it
 * beside the client's main script, and edits that script so the window uses it. Setup calls this
 * on the staging copy before the swap, so a throw here leaves the installed app untouched.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;

// Puts the bundled icon into the client executable and its main window.
internal static class Brand {
[DllImport("kernel32",SetLastError=true,CharSet=CharSet.Unicode)]
static extern IntPtr BeginUpdateResource(string file,bool delete);
[DllImport("kernel32",SetLastError=true)]
static extern bool UpdateResource(IntPtr handle,IntPtr type,IntPtr name,ushort lang,byte[] data,uint size);
[DllImport("kernel32",SetLastError=true)]
static extern bool EndUpdateResource(IntPtr handle,bool discard);
public static void Apply(string folder){
 string main=Path.Combine(folder,"resources","app","main.cjs");
 // Folders without resources\app\main.cjs are left unchanged.
 if(!File.Exists(main))return;
 byte[] icon;using(var source=System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("brand.ico")){using(var copy=new MemoryStream()){source.CopyTo(copy);icon=copy.ToArray();}}
 // Passing false keeps the executable's existing resources; changes apply only when
 // EndUpdateResource commits them.
 var exe=Path.Combine(folder,"玩具仓.exe");var handle=BeginUpdateResource(exe,false);if(handle==IntPtr.Zero)throw new Win32Exception();
 bool ok=false;try{
  using(var ico=new BinaryReader(new MemoryStream(icon)))using(var group=new MemoryStream())using(var groupWriter=new BinaryWriter(group)){
   // The ICO header holds the image count at byte 4; the group header then written is reserved 0,
   // type 1 and that count.
   ushort count=BitConverter.ToUInt16(icon,4);
   groupWriter.Write((ushort)0);groupWriter.Write((ushort)1);groupWriter.Write(count);
   for(int i=0;i<count;i++){
    // Each 16-byte directory entry starts at 6+i*16; its first 12 bytes are reused in the group
    // entry, the image byte size is at offset 8 of them, and the file offset follows.
    ico.BaseStream.Position=6+i*16;byte[] part=ico.ReadBytes(12);uint offset=ico.ReadUInt32();uint size=BitConverter.ToUInt32(part,8);
    var data=new byte[size];Array.Copy(icon,offset,data,0,size);
    // Each image becomes an RT_ICON (3) resource numbered 101+i with language 1033, and the group
    // entry refers to that number instead of a file offset.
    if(!UpdateResource(handle,(IntPtr)3,(IntPtr)(101+i),1033,data,size))throw new Win32Exception();
    groupWriter.Write(part);groupWriter.Write((ushort)(101+i));
   }
   // The group table is stored as RT_GROUP_ICON (14) with ID 1.
   var table=group.ToArray();if(!UpdateResource(handle,(IntPtr)14,(IntPtr)1,1033,table,(uint)table.Length))throw new Win32Exception();
  }
  // Only a successful commit sets ok; any earlier throw discards every pending change in the
  // finally block.
  if(!EndUpdateResource(handle,false))throw new Win32Exception();ok=true;
 }finally{if(!ok)EndUpdateResource(handle,true);}
 File.WriteAllBytes(Path.Combine(folder,"resources","app","app.ico"),icon);
 string text=File.ReadAllText(main);
 // Every occurrence of this exact BrowserWindow text gets an icon option; if it is absent, the
 // script is written back unchanged.
 text=text.Replace("new BrowserWindow({title:","new BrowserWindow({icon:path.join(__dirname,'app.ico'),title:");
 File.WriteAllText(main,text);
}}
