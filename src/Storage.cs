/*
 * XML persistence for settings objects, plus a short per-user, per-machine identifier.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace NeonCursor
{
public static class Storage
{
 /// <summary>
 /// DTD processing is prohibited and no resolver is used, so external entities are not fetched.
 /// </summary>
 public static T Read<T>(string path){ using(var r=XmlReader.Create(path,new XmlReaderSettings{DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null})) return (T)new XmlSerializer(typeof(T)).Deserialize(r); }
 /// <summary>
 /// Serializes into a ".tmp" sibling first, then replaces or moves it over the target.
 /// </summary>
 public static void Write<T>(string path,T value){ Directory.CreateDirectory(Path.GetDirectoryName(path)); string temp=path+".tmp";
  using(var fs=new FileStream(temp,FileMode.Create,FileAccess.Write,FileShare.None)) new XmlSerializer(typeof(T)).Serialize(fs,value);
  if(File.Exists(path)) File.Replace(temp,path,null); else File.Move(temp,path); }
 /// <summary>
 /// Hashes "machine|user SID" with SHA-256 and keeps the first 20 hex characters. It falls back to
 /// the user name where identity lookup is not implemented.
 /// </summary>
 public static string ProfileId(){ using(var sha=SHA256.Create()){ string user; try{user=WindowsIdentity.GetCurrent().User.Value;}catch(NotImplementedException){user=Environment.UserName;} string s=Environment.MachineName+"|"+user; return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(s))).Replace("-","").Substring(0,20); } }
}
}
