/* Stand-in for the StreamVIM native plug-in (the viewer's scene streaming and rendering engine, a renderer
   that is not rebuilt): the entry points the viewer calls on its start, answering as a machine without
   compressed texture support would. Built with gcc by StreamVIM.csproj. */

/* SceneBuilder2.SupportedTextureFormat: -1 unknown, 0 default (uncompressed), 1 PVRTC, 2 DXT */
int SceneBuilder_GetSupportedTextureFormat(void)
{
	return 0;
}
