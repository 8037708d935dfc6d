/*
 * Downloads portrait library covers for store games, shrinks them to JPEG thumbnails, keeps them
 * as files named by game id and hands them back as base64 data URIs. Get first tries Read on the
 * disk copy. It then takes one of four semaphore slots, checks the disk again, fetches the bytes
 * (Download by default), resizes them with Thumbnail and writes the file through a temporary name.
 * A failed or timed-out fetch or decode blocks that id for ten minutes in a shared dictionary,
 * while the caller's cancellation passes straight back to it and sets no block.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace VelsaFen {
internal sealed class SteamCoverCache
{
    internal static readonly string DefaultFolder=Path.Combine(Storage.Folder,"steam-covers");
    internal static readonly SteamCoverCache Shared=new SteamCoverCache(DefaultFolder);
    /// <summary>
    /// One client shared by every instance: no proxy, no cookies, no redirects, and each request
    /// gives up after eight seconds.
    /// </summary>
    private static readonly HttpClient http=new HttpClient(new HttpClientHandler(){UseProxy=false,UseCookies=false,AllowAutoRedirect=false}){Timeout=TimeSpan.FromSeconds(8)};
    private readonly string folder;
    /// <summary>
    /// Byte source used by Get; the constructor takes a replacement and falls back to Download when
    /// given null.
    /// </summary>
    private readonly Func<string,CancellationToken,Task<byte[]>> fetch;
    private readonly SemaphoreSlim parallel=new SemaphoreSlim(4);
    /// <summary>
    /// Per-id UTC time before which Get will not try again; Get runs concurrently, so every access
    /// locks the dictionary itself.
    /// </summary>
    private readonly Dictionary<string,DateTime> retryAt=new Dictionary<string,DateTime>();
    internal SteamCoverCache(string directory,Func<string,CancellationToken,Task<byte[]>> download=null){folder=directory;fetch=download??Download;}
    internal static string Url(string id)
    {
        if(!SteamLibrary.ValidId(id))throw new InvalidOperationException("Некорректная игра Steam.");
        return "https://shared.fastly.steamstatic.com/store_item_assets/steam/apps/"+id+"/library_600x900.jpg";
    }
    /// <summary>
    /// Returns null for an invalid id, a missing file, a file over 512 KiB, bytes that fail to
    /// decode or a non-portrait image; any exception also ends as null. For example, a 288x300 file
    /// is rejected because 300 &lt; 288*1.1 = 316.8.
    /// </summary>
    internal string Read(string id)
    {
        if(!SteamLibrary.ValidId(id))
            return null;
        try
        {
            string file=Path.Combine(folder,id+".jpg");
            if(!File.Exists(file)||new FileInfo(file).Length>524288L)return null;
            byte[] bytes=File.ReadAllBytes(file);
            using(MemoryStream stream=new MemoryStream(bytes))
            using(Image source=Image.FromStream(stream))
                if(source.Width<100||source.Height<source.Width*1.1)return null;
            return "data:image/jpeg;base64,"+Convert.ToBase64String(bytes);
        }
        catch{return null;}
    }
    internal async Task<string> Get(string id,CancellationToken token)
    {
        if(!SteamLibrary.ValidId(id))return null;
        string cached=Read(id);if(cached!=null)return cached;
        lock(retryAt)if(retryAt.TryGetValue(id,out var until)&&DateTime.UtcNow<until)return null;
        bool acquired=false;
        try
        {
            await parallel.WaitAsync(token);acquired=true;
            // Checked again after the wait, because another call for the same id may have written
            // the file while this one was queued.
            cached=Read(id);if(cached!=null)return cached;
            byte[] source=await fetch(id,token);
            token.ThrowIfCancellationRequested();
            byte[] jpeg=Thumbnail(source);
            Directory.CreateDirectory(folder);
            // The unique temporary name keeps concurrent writers apart, and the final replace or
            // move means Read never sees a half-written cover.
            string file=Path.Combine(folder,id+".jpg"),temporary=file+"."+Guid.NewGuid().ToString("N");
            try
            {
                File.WriteAllBytes(temporary,jpeg);
                token.ThrowIfCancellationRequested();
                if(File.Exists(file))File.Replace(temporary,file,null);
                else File.Move(temporary,file);
            }
            finally{if(File.Exists(temporary))File.Delete(temporary);}
            return "data:image/jpeg;base64,"+Convert.ToBase64String(jpeg);
        }
        catch(OperationCanceledException) when(token.IsCancellationRequested){throw;}
        catch
        {
            // Any failure other than cancellation by the caller, including a timeout, a bad image
            // from Thumbnail or an HTTP error, blocks this id for ten minutes so repeated calls do
            // not refetch it.
            lock(retryAt)retryAt[id]=DateTime.UtcNow.AddMinutes(10);
            return null;
        }
        finally{if(acquired)parallel.Release();}
    }
    /// <summary>
    /// Rejects empty input or input over 4 MiB, and images that are not portrait or are larger than
    /// 4096x6144. Width is capped at 288 with the aspect ratio kept: 600x900 becomes 288 x
    /// round(288*900/600) = 288x432, while 200x300 stays at 200x300.
    /// </summary>
    internal static byte[] Thumbnail(byte[] bytes)
    {
        if(bytes==null||bytes.Length==0||bytes.Length>4194304)throw new InvalidDataException("Некорректная обложка Steam.");
        using(MemoryStream input=new MemoryStream(bytes),output=new MemoryStream())
        using(Image source=Image.FromStream(input))
        {
            if(source.Width<100||source.Height<source.Width*1.1||source.Width>4096||source.Height>6144)throw new InvalidDataException("Обложка Steam должна быть портретной.");
            int width=Math.Min(288,source.Width),height=(int)Math.Round(width*(double)source.Height/source.Width);
            using(Bitmap target=new Bitmap(width,height))
            using(Graphics graphics=Graphics.FromImage(target))
            {
                graphics.InterpolationMode=InterpolationMode.HighQualityBicubic;
                graphics.DrawImage(source,0,0,width,height);
                target.Save(output,ImageFormat.Jpeg);
                return output.ToArray();
            }
        }
    }
    /// <summary>
    /// Throws on any non-success status, and a redirect also fails here because redirects are
    /// turned off. It rejects a declared length over 4 MiB and also counts the bytes as they
    /// arrive, since the header may be missing.
    /// </summary>
    private static async Task<byte[]> Download(string id,CancellationToken token)
    {
        using(HttpResponseMessage response=await http.GetAsync(Url(id),HttpCompletionOption.ResponseHeadersRead,token))
        {
            response.EnsureSuccessStatusCode();
            long? length=response.Content.Headers.ContentLength;
            if(length>4194304L&&length.HasValue)throw new InvalidDataException("Обложка слишком большая.");
            using(Stream stream=await response.Content.ReadAsStreamAsync())
            using(MemoryStream output=new MemoryStream())
            {
                byte[] buffer=new byte[8192];int count;
                while((count=await stream.ReadAsync(buffer,0,buffer.Length,token))>0)
                {
                    if(output.Length+count>4194304L)throw new InvalidDataException("Обложка слишком большая.");
                    output.Write(buffer,0,count);
                }
                return output.ToArray();
            }
        }
    }
}
}
