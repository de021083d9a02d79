/*
 * Wraps a native "codec" library for two separate jobs: encoding blocks of 16-bit PCM samples into
 * a file, and decoding a sound file into a raw temporary file that a Unity AudioSource then
 * streams. Encoding runs InitAudio once, then AddAudioFramePC for each block, then CloseAudio,
 * which frees the unmanaged sample buffer kept between calls. Decoding runs DecodeAudio, which
 * writes samples.bin in the temp folder, opens it as audioStream and builds a streaming clip. That
 * clip's callbacks read the file through the shared byte offset nAudioPosition. When InitAudio
 * catches an exception, b_LoadDllSucsess becomes false and the other methods return early.
 */
using UnityEngine;
using System;
using System.Runtime.InteropServices;
using System.Security;
using @System.IO;

public class OGGMaker
{
	/// <summary>
	/// Size in bytes of the unmanaged block at samples_buf; it only grows.
	/// </summary>
	private int samples_buf_size = 0;
	
	private string sOriginalFileName;
	private FileStream audioStream;
	/// <summary>
	/// Byte offset of the next read in audioStream, where each sample takes 4 bytes.
	/// </summary>
	private long nAudioPosition;
	
	/*
	 * Кодирование звука и его вывод в файл
	 * 
	 * Входные параметры: 
	 *  samples_buf - ссылка на массив unsigned short samples_buf_size байтов, содержащий закодированные PCM отсчеты. 
	 *  
	 * Возвращаемое значение: в случае ошибки возвращает -1, иначе 0.
	 */
	[DllImport ("codec", CallingConvention=CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	private static extern int av_vim_encodeA(IntPtr samples_buf, int lenght);

	/*
	 * Кодирование звука и его вывод в файл
	 * 
	 * Входные параметры: 
	 *  filenameA - указатель на имя файла для сохранения звука
	 *  
	 * Возвращаемое значение: в случае ошибки возвращает -1, иначе 0.
	 */
	[DllImport ("codec", CallingConvention=CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	private static extern int av_vim_initA(IntPtr filenameA);

	[DllImport ("codec", CallingConvention=CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	private static extern void av_vim_closeA();
	
	[DllImport ("codec", CallingConvention=CallingConvention.Cdecl)]
	[SuppressUnmanagedCodeSecurity]
	private static extern int av_vim_AudioDecodeFileToFile(IntPtr inFilename, IntPtr outFilename);

	private IntPtr samples_buf = IntPtr.Zero;
	
	private string sRawAudioName = "samples.bin";
	
	/// <summary>
	/// Cleared only by an exception in InitAudio; every other method that touches native or stream
	/// state returns early while it is false.
	/// </summary>
	public bool b_LoadDllSucsess = true;
	
	public OGGMaker()
	{
		
	}
	
	/// <summary>
	/// Resets the flag first, so a later successful call re-enables the other methods. The path is
	/// marshalled as ANSI, and a negative native result counts as failure.
	/// </summary>
	public bool InitAudio(string tempPath)
	{
		try
		{
			b_LoadDllSucsess = true;
			
			IntPtr filenameA = Marshal.StringToHGlobalAnsi(tempPath);
			int error = av_vim_initA(filenameA);
			if (error < 0)
			{
				DebugConsole.LogError("Init audio failed return code: {0}, filenameA: {1}, ", error, tempPath);
				return false;
			}
		}
		catch (Exception e)
		{
			b_LoadDllSucsess = false;
			DebugConsole.LogError("Exception while InitAudio: {0}", e);
			return false;
		}
		
		return true;
	}

	public bool AddAudioFrameOSX(float[] shortSamples, int position)
	{	
		return false;
	}
	
	/// <summary>
	/// position is the number of samples to copy from index 0 and pass to the encoder, not an
	/// offset. The buffer holds shortSamples.Length * 2 bytes: 1024 shorts need 2048 bytes. If
	/// position exceeds shortSamples.Length, Marshal.Copy throws and the method returns false. A
	/// true result means only that the copy and the call completed, since the native return code is
	/// not inspected.
	/// </summary>
	public bool AddAudioFramePC(short[] shortSamples, int position)
	{
		if (!b_LoadDllSucsess)
		{
			return false;
		}
		
		try
		{
			if (samples_buf == IntPtr.Zero)
			{
				samples_buf_size = shortSamples.Length * 2;
				samples_buf = System.Runtime.InteropServices.Marshal.AllocHGlobal(samples_buf_size);
			}
			
			// Reallocates only when a larger array arrives; later smaller blocks reuse the
			// existing buffer.
			if (samples_buf_size < shortSamples.Length * 2)
			{
				System.Runtime.InteropServices.Marshal.FreeHGlobal(samples_buf);
				samples_buf_size = shortSamples.Length * 2;
				samples_buf = System.Runtime.InteropServices.Marshal.AllocHGlobal(samples_buf_size);
			}
			
			Marshal.Copy(shortSamples, 0, samples_buf, position);
			
			av_vim_encodeA(samples_buf, position);
		}
		catch (Exception e)
		{
			DebugConsole.LogError("Exception while AddAudioFrame: {0}", e);
			return false;
		}
		
		return true;
	}
	
	/// <summary>
	/// Closes the playback stream before CloseAudio, so both the decode side and the encode side
	/// are shut down.
	/// </summary>
	public void StopAudioPlay()
	{
		if (!b_LoadDllSucsess)
		{
			return;
		}
		
		try
		{
			if (audioStream != null)
			{
				audioStream.Close();
				audioStream = null;
			}
			
			CloseAudio();
		}
		catch (Exception e)
		{
			DebugConsole.LogError("Exception while StopAudioPlay: {0}", e);
		}
	}
	
	/// <summary>
	/// Decodes only when the clip path differs from the last decoded one or samples.bin is missing;
	/// otherwise it replays the existing raw file. It returns false for an empty or missing path, a
	/// negative decoder result, or any exception.
	/// </summary>
	public bool DecodeAudio(string soundClip, TrackingPresenter traking)
	{
		if (!b_LoadDllSucsess)
		{
			return false;
		}
		
		UnityEngine.Debug.Log(soundClip);
		
		try
		{
			if (!String.IsNullOrEmpty(soundClip) && File.Exists(soundClip))
			{
				string rawAudioName = Path.Combine(Path.GetTempPath(), sRawAudioName);
				
				if (sOriginalFileName != soundClip || !File.Exists(rawAudioName))
				{
					sOriginalFileName = soundClip;
					
					// Stops playback before closing the stream, because the clip's read callback
					// pulls from audioStream.
					traking.GetComponent<AudioSource>().Stop();
					
					if (audioStream != null)
					{
						audioStream.Close();
						audioStream = null;
					}
					
					IntPtr inFilename = Marshal.StringToHGlobalAnsi(soundClip);
					IntPtr outFilename = Marshal.StringToHGlobalAnsi(rawAudioName);
					int error = av_vim_AudioDecodeFileToFile(inFilename, outFilename);
					if (error < 0)
					{
						UnityEngine.Debug.LogError(string.Format("Audio decode of '{0}' failed, return code: {1}", soundClip, error));
						return false;
					}
					
					DebugConsole.Log("Decode audio to file: {0}", rawAudioName);
				}
				
				// Covers the reuse path, where the stream from the previous call is still open.
				if (audioStream != null)
				{
					audioStream.Close();
				}
				
				audioStream = File.OpenRead(rawAudioName);
				nAudioPosition = 0;
				
				traking.GetComponent<AudioSource>().clip = CreateClip(rawAudioName, audioStream); 
				traking.GetComponent<AudioSource>().Play();
			}
			else
			{
				return false;
			}
		}
		catch (Exception e)
		{
			traking.GetComponent<AudioSource>().Stop();
			DebugConsole.LogError("Exception while DecodeAudio: {0}", e); 
			return false;
		}
		
		return true;
	}
	
	/// <summary>
	/// Setting samples_buf to zero makes the next AddAudioFramePC allocate a fresh buffer.
	/// </summary>
	public void CloseAudio()
	{
		if (!b_LoadDllSucsess)
		{
			return;
		}
		
		try
		{
			av_vim_closeA();
			if (samples_buf != IntPtr.Zero)
			{
				System.Runtime.InteropServices.Marshal.FreeHGlobal(samples_buf);
			}				
			
			samples_buf = IntPtr.Zero;
		}
		catch (Exception e)
		{
			DebugConsole.LogError("Exception while CloseAudio: {0}", e);
		}
	}
	
	AudioClip CreateClip(string name, Stream stream)
	{
		try
		{
			AudioClip audioClip = null;
			// The length is the byte count divided by 4, giving mono 16000 Hz streaming: a
			// 64000-byte file gives 16000 samples, which is one second.
			audioClip = AudioClip.Create(name, (int)stream.Length / 4, 1, 16000, true, OnAudioRead, OnAudioSetPosition);
			return audioClip;
		}
		catch (Exception e)
		{
			DebugConsole.LogError("{0}", e);
			return null;
		}
	}
	
	/// <summary>
	/// Combines two bytes high-first. For example, 0x01 and 0x02 give 258, and 0xFF and 0x00 give
	/// -256 after the cast.
	/// </summary>
	short ToShort(byte byte1, byte byte2)
	{
	    return (short) (byte1 << 8 | byte2);
	}
	
	/// <summary>
	/// Each call fills data.Length floats from data.Length * 4 bytes starting at nAudioPosition;
	/// 1024 floats read 4096 bytes. When less than a full block remains, the block becomes silence
	/// and the position does not advance.
	/// </summary>
	void OnAudioRead(float[] data)
	{
		if (!b_LoadDllSucsess)
		{
			return;
		}
		
		if (audioStream == null)
		{
			return;
		}
		
		long pos = nAudioPosition;
		byte[] bytes = new byte[data.Length * 4];
		
		long offset = 0;
		// Because of the early return below, count is always the full block length whenever
		// reading happens.
		long count = audioStream.Length - pos > bytes.Length ? bytes.Length : audioStream.Length - pos;
		
		if (pos + data.Length * 4 > audioStream.Length)
		{
			for (int i = 0; i < data.Length; i++)
			{
				data[i] = 0;
			}
			
			return;
		}
		
		audioStream.Seek(pos, SeekOrigin.Begin);
		// Repeats Read, because one call may return fewer bytes than requested.
		while (offset < count) {
			long lenght = count - offset;
			offset += audioStream.Read(bytes, (int)offset, (int)lenght);
		}
			
		nAudioPosition += offset;
		for (int i = 0; i < data.Length; i++) {
			// Reads the bytes as floats in platform byte order, scaled by 256.
			data[i] = BitConverter.ToSingle(bytes, i*4) * 256;
		}
	}
	
	/// <summary>
	/// Unity passes a sample index, which becomes a byte offset: 16000 becomes 64000.
	/// </summary>
	void OnAudioSetPosition(int newPosition) {
		nAudioPosition = newPosition*4;
	}
}
