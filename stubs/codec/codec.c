/*
 * Stand-in for the codec native plug-in (the video tracks' encoder; see README). It writes what it is given into the
 * named files, in formats any player reads without a codec library:
 *   av_vim_init_encoder/encode/close_file: an uncompressed AVI (24-bit BGR frames top row first, as AVIMaker hands
 *     them, 25 frames a second: TrackingPresenter's 0.04 s step), with the sound file's samples as its PCM audio
 *     stream when one is named;
 *   av_vim_initA/encodeA/closeA: the recorded sound as a WAV file (16-bit PCM, mono, 16 kHz as OGGMaker plays it);
 *   av_vim_AudioDecodeFileToFile: a sound file (WAV, or raw 16-bit samples) to the 32-bit float samples OGGMaker
 *     reads back (each scaled by 1/256, as it multiplies them by 256).
 * Errors answer -1, as the callers check.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <stdint.h>

#define FPS 25
#define AUDIO_RATE 16000

static FILE *video;
static int vw, vh, frames, rowBytes;
static long moviStart;
static uint32_t *index_;	/* offset, size pairs of the frames */
static int indexCap;
static char *audioPath;

static FILE *audio;
static uint32_t audioBytes;

static void put32(FILE *f, uint32_t v) { fputc(v & 255, f); fputc((v >> 8) & 255, f); fputc((v >> 16) & 255, f); fputc(v >> 24, f); }
static void put16(FILE *f, uint16_t v) { fputc(v & 255, f); fputc(v >> 8, f); }
static void fourcc(FILE *f, const char *c) { fwrite(c, 1, 4, f); }
static void patch32(FILE *f, long at, uint32_t v) { long here = ftell(f); fseek(f, at, SEEK_SET); put32(f, v); fseek(f, here, SEEK_SET); }

/* Reads a sound file's 16-bit samples (a WAV's data chunk, or the whole file as raw samples); size in bytes. */
static uint8_t *readSamples(const char *path, uint32_t *size)
{
	FILE *f = fopen(path, "rb");
	if (!f)
		return NULL;
	fseek(f, 0, SEEK_END);
	long n = ftell(f);
	fseek(f, 0, SEEK_SET);
	uint8_t *all = malloc(n > 0 ? n : 1);
	n = fread(all, 1, n, f);
	fclose(f);
	if (n >= 12 && !memcmp(all, "RIFF", 4) && !memcmp(all + 8, "WAVE", 4)) {
		long at = 12;
		while (at + 8 <= n) {
			uint32_t len = all[at + 4] | all[at + 5] << 8 | all[at + 6] << 16 | (uint32_t)all[at + 7] << 24;
			if (!memcmp(all + at, "data", 4)) {
				if (len > n - at - 8) len = n - at - 8;
				memmove(all, all + at + 8, len);
				*size = len & ~1u;
				return all;
			}
			at += 8 + len + (len & 1);
		}
		*size = 0;
		return all;
	}
	*size = n & ~1L;
	return all;
}

static void strl(FILE *f, const char *type, uint32_t scale, uint32_t rate, uint32_t length, uint32_t buffer, uint32_t sampleSize, int w, int h)
{
	int vids = !memcmp(type, "vids", 4);
	fourcc(f, "LIST"); put32(f, 4 + 8 + 56 + 8 + (vids ? 40 : 18)); fourcc(f, "strl");
	fourcc(f, "strh"); put32(f, 56);
	fourcc(f, type); put32(f, 0); put32(f, 0); put32(f, 0); put32(f, 0);
	put32(f, scale); put32(f, rate); put32(f, 0); put32(f, length); put32(f, buffer); put32(f, 0xFFFFFFFF); put32(f, sampleSize);
	put16(f, 0); put16(f, 0); put16(f, w); put16(f, h);
	if (vids) {
		fourcc(f, "strf"); put32(f, 40);
		put32(f, 40); put32(f, w); put32(f, (uint32_t)-h); put16(f, 1); put16(f, 24); put32(f, 0); put32(f, rowBytes * h);
		put32(f, 0); put32(f, 0); put32(f, 0); put32(f, 0);
	} else {
		fourcc(f, "strf"); put32(f, 18);
		put16(f, 1); put16(f, 1); put32(f, AUDIO_RATE); put32(f, AUDIO_RATE * 2); put16(f, 2); put16(f, 16); put16(f, 0);
	}
}

int av_vim_init_encoder(int width, int height, int bit_rate, const char *filename, const char *filenameAudio)
{
	if (video || !filename || width <= 0 || height <= 0)
		return -1;
	video = fopen(filename, "wb+");
	if (!video)
		return -1;
	vw = width; vh = height; frames = 0; rowBytes = (width * 3 + 3) & ~3;
	free(audioPath);
	audioPath = filenameAudio ? strdup(filenameAudio) : NULL;
	/* headers are written at close, when the counts are known: leave their room now */
	long headers = 12 + 8 + 4 + (8 + 56) + (8 + 4 + 8 + 56 + 8 + 40) + (audioPath ? 8 + 4 + 8 + 56 + 8 + 18 : 0);
	for (long i = 0; i < headers; i++) fputc(0, video);
	fourcc(video, "LIST"); put32(video, 0); moviStart = ftell(video); fourcc(video, "movi");
	return 0;
}

int av_vim_encode(const uint8_t *in_buffer)
{
	if (!video || !in_buffer)
		return -1;
	if (frames * 2 + 2 > indexCap) { indexCap = indexCap ? indexCap * 2 : 256; index_ = realloc(index_, indexCap * sizeof(uint32_t)); }
	index_[frames * 2] = ftell(video) - moviStart;
	index_[frames * 2 + 1] = rowBytes * vh;
	fourcc(video, "00db"); put32(video, rowBytes * vh);
	static const uint8_t pad[3];
	for (int y = 0; y < vh; y++) {
		fwrite(in_buffer + (size_t)y * vw * 3, 1, vw * 3, video);
		fwrite(pad, 1, rowBytes - vw * 3, video);
	}
	frames++;
	return rowBytes * vh;
}

void av_vim_close_file(void)
{
	if (!video)
		return;
	uint32_t audioSize = 0;
	uint8_t *samples = audioPath ? readSamples(audioPath, &audioSize) : NULL;
	long audioAt = 0;
	if (audioPath) {
		audioAt = ftell(video) - moviStart;
		fourcc(video, "01wb"); put32(video, audioSize);
		if (audioSize) fwrite(samples, 1, audioSize, video);
		if (audioSize & 1) fputc(0, video);
	}
	free(samples);
	long moviEnd = ftell(video);
	patch32(video, moviStart - 4, moviEnd - moviStart);
	fourcc(video, "idx1"); put32(video, (frames + (audioPath ? 1 : 0)) * 16);
	for (int i = 0; i < frames; i++) { fourcc(video, "00db"); put32(video, 0x10); put32(video, index_[i * 2]); put32(video, index_[i * 2 + 1]); }
	if (audioPath) { fourcc(video, "01wb"); put32(video, 0x10); put32(video, audioAt); put32(video, audioSize); }
	long end = ftell(video);

	fseek(video, 0, SEEK_SET);
	int streams = audioPath ? 2 : 1;
	long hdrl = 4 + (8 + 56) + (8 + 4 + 8 + 56 + 8 + 40) + (audioPath ? 8 + 4 + 8 + 56 + 8 + 18 : 0);
	fourcc(video, "RIFF"); put32(video, end - 8); fourcc(video, "AVI ");
	fourcc(video, "LIST"); put32(video, hdrl); fourcc(video, "hdrl");
	fourcc(video, "avih"); put32(video, 56);
	put32(video, 1000000 / FPS); put32(video, rowBytes * vh * FPS); put32(video, 0); put32(video, 0x10); put32(video, frames);
	put32(video, 0); put32(video, streams); put32(video, rowBytes * vh + 8); put32(video, vw); put32(video, vh);
	put32(video, 0); put32(video, 0); put32(video, 0); put32(video, 0);
	strl(video, "vids", 1, FPS, frames, rowBytes * vh, 0, vw, vh);
	if (audioPath)
		strl(video, "auds", 2, AUDIO_RATE * 2, audioSize / 2, audioSize, 2, 0, 0);
	fclose(video);
	video = NULL;
	free(index_); index_ = NULL; indexCap = 0;
	free(audioPath); audioPath = NULL;
}

int av_vim_initA(const char *filenameA)
{
	if (audio || !filenameA)
		return -1;
	audio = fopen(filenameA, "wb");
	if (!audio)
		return -1;
	audioBytes = 0;
	fourcc(audio, "RIFF"); put32(audio, 36); fourcc(audio, "WAVE");
	fourcc(audio, "fmt "); put32(audio, 16); put16(audio, 1); put16(audio, 1); put32(audio, AUDIO_RATE); put32(audio, AUDIO_RATE * 2); put16(audio, 2); put16(audio, 16);
	fourcc(audio, "data"); put32(audio, 0);
	return 0;
}

int av_vim_encodeA(const int16_t *samples, int length)
{
	if (!audio || !samples || length < 0)
		return -1;
	fwrite(samples, 2, length, audio);
	audioBytes += length * 2;
	return 0;
}

void av_vim_closeA(void)
{
	if (!audio)
		return;
	patch32(audio, 4, 36 + audioBytes);
	patch32(audio, 40, audioBytes);
	fclose(audio);
	audio = NULL;
}

int av_vim_AudioDecodeFileToFile(const char *inFilename, const char *outFilename)
{
	uint32_t size;
	uint8_t *samples = inFilename ? readSamples(inFilename, &size) : NULL;
	if (!samples)
		return -1;
	FILE *out = outFilename ? fopen(outFilename, "wb") : NULL;
	if (!out) { free(samples); return -1; }
	for (uint32_t i = 0; i + 1 < size; i += 2) {
		float v = (int16_t)(samples[i] | samples[i + 1] << 8) / 32768.0f / 256.0f;
		fwrite(&v, 4, 1, out);
	}
	fclose(out);
	free(samples);
	return 0;
}
