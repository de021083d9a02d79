/*
 * Wraps a native encoder library named codec. Init opens the output file with an optional audio
 * file and allocates an unmanaged frame buffer. AddFrame copies each frame's bytes into that
 * buffer and encodes them. CloseAvi closes the file, frees the buffer and deletes the sound file.
 * Calls must go Init, then AddFrame repeatedly, then CloseAvi; isCreated turns AddFrame and
 * CloseAvi into no-ops when Init did not succeed.
 */
using UnityEngine;
using System.IO;
using System.Runtime.InteropServices;
using System;


public class AVIMaker 
{
    private int aviWidth = 640;
    private int aviHeight = 400;

    private int bit_rate = 2048000;

    /// <summary>
    /// This is set only once the encoder has started and the buffer exists.
    /// </summary>
    private bool isCreated = false;

    IntPtr in_buffer = IntPtr.Zero;

    string inputFile;
    string soundFile;

    //#C Prototype: int av_vim_init_encoder(int width, int height, int bit_rate, const char *filename)
    [DllImport("codec", CallingConvention = CallingConvention.Cdecl)]
	[System.Security.SuppressUnmanagedCodeSecurity]
	extern static int av_vim_init_encoder(int width, int height, int bit_rate, IntPtr filename, IntPtr filenameAudio);

    //#C Prototype: int av_vim_encode(void *in_buffer)
    [DllImport("codec", CallingConvention = CallingConvention.Cdecl)]
	[System.Security.SuppressUnmanagedCodeSecurity]
	extern static int av_vim_encode(IntPtr in_buffer);
	
	//#C Prototype: void av_vim_close_file()
	[DllImport("codec", CallingConvention = CallingConvention.Cdecl)]
	[System.Security.SuppressUnmanagedCodeSecurity]
	extern static void av_vim_close_file();

	// contructor AVIMaker
	public AVIMaker(int w, int h, int BitRate, string WEBMpath, string SoundFile)
	{
		aviWidth = w;
		aviHeight = h;
		bit_rate = BitRate;
        inputFile = WEBMpath;
        soundFile = SoundFile;
	}

	public bool Init ()
	{
		if (inputFile == null)
			return false;

		// convert file name from C# to C
		IntPtr pFileName = Marshal.StringToHGlobalAnsi(inputFile);
		// Zero is passed when the sound path is empty or missing, or when checking it throws.
		IntPtr pFileNameAudio = IntPtr.Zero;
    	try {
            if (string.IsNullOrEmpty(soundFile) || !File.Exists (soundFile)) {
                pFileNameAudio = IntPtr.Zero;
            } else {
                pFileNameAudio = Marshal.StringToHGlobalAnsi (soundFile);
            }
        } catch {
            pFileNameAudio = IntPtr.Zero;
        }
        // encoder initialization
		int encoderError = av_vim_init_encoder(aviWidth,aviHeight,bit_rate, pFileName, pFileNameAudio);
		if (encoderError<0)
        {
            DebugConsole.LogError("Initiation AVI error: {0}", encoderError);
			return false;
        }
        //init in_buffer for image bytes
        in_buffer = Marshal.AllocHGlobal(aviWidth*aviHeight*3);

        isCreated = true;
		return true;
	}

	public bool AddFrame(byte[] bytes)
	{
		// Before a successful Init, frames are dropped and reported as added.
		if (!isCreated)
			return true;
		// copy the arry's content to nativeBuffer
		Marshal.Copy(bytes, 0, in_buffer, bytes.Length);

		// add a frame
		int outByte = av_vim_encode (in_buffer);
		if (outByte<0) {
			Debug.Log(string.Format("Error code = {0}", outByte.ToString()));
            return false;
		}

		return true;
	}

	public void CloseAvi()
	{
		if (!isCreated)
			return;
        DebugConsole.Log("Close AVI");
        DebugConsole.Log("Sound file: " + soundFile);
		av_vim_close_file();
		Marshal.FreeHGlobal(in_buffer);
        isCreated = false;
        // The sound file is deleted once the video is closed, so it serves a single export.
        if (File.Exists(soundFile)) {
            File.Delete(soundFile);
        }
	}

}
