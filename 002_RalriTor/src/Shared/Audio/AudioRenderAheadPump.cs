using System;
using System.Diagnostics;
using System.Threading;
using RalriTor.Data;
using GustUI.Managers;

using Selbevex.Audio;
using Selbevex.Core;

namespace RalriTor.Audio;
public sealed class AudioRenderAheadPump:IDisposable {
	const int ChunkFrames=2048;
	const int FillSliceFrames=256;
	const int SampleRate=44100;
	/// <summary>
	/// 33075 frames at 44100 Hz is 0.75 s of audio. The ring stores interleaved stereo, so it holds
	/// twice that many floats.
	/// </summary>
	const int RingFrames=33075;
	readonly NaiveSongRenderer renderer;
	readonly BounceWorker bounceWorker;
	long renderFailures;
	readonly float[] ring=new float[2*RingFrames];
	/// <summary>
	/// 4096 floats hold 2048 interleaved stereo frames.
	/// </summary>
	readonly float[] scratch=new float[4096];
	// A separate slice for the underrun path: allocating per read would
	// be this same problem, since underruns are by definition when the
	// GC choice was unlucky anyway.
	readonly float[] underrunScratch=new float[4096];
	readonly object ringLock=new();
	volatile bool playing;
	volatile bool running=true;
	int writePos;
	int available;
	long consumedFrames;
	long underruns;
	long underrunFrames;
	int playGeneration;
	/// <summary>
	/// long.MinValue means no origin yet. RendererStreamAt reports -1 while it is set.
	/// </summary>
	long rendererStreamOffset=long.MinValue;
	readonly AutoResetEvent fillWake=new(false);
	readonly Thread thread;
	readonly PlayheadTimeline timeline=new(4096);
	readonly RenderSpans fillSpans=new(64);
	readonly RenderSpans readSpans=new(64);
	/// <summary>
	/// Lock order is diskLock before ringLock wherever both are held: Play, the disk fill step and
	/// the disk underrun path.
	/// </summary>
	readonly object diskLock=new();
	volatile bool diskMode;
	int diskGeneration;
	int diskLengthBars;
	/// <summary>
	/// -1 means no bar is in the current arrays.
	/// </summary>
	int diskBarLoaded=-1;
	short[] diskBarLeft=[];
	short[] diskBarRight=[];
	short[] spareLeft=[];
	short[] spareRight=[];
	int diskBar;
	int diskFrameInBar;
	int diskBarFrames;
	readonly WavStereo16Reader fillReader=new();

	// Priming runs on a second thread because a bar read is per-bar
	// disk I/O and the transport can reach the primed edge before the
	// read finishes.
	readonly Thread prefetchThread;
	readonly AutoResetEvent prefetchWake=new(false);
	readonly WavStereo16Reader prefetchReader=new();
	short[] prefetchLeft=[],prefetchRight=[];
	int prefetchFrames;
	int prefetchBar=-1;
	int prefetchGen;
	enum PrefetchState { Idle, Reading, Ready, Failed }
	PrefetchState prefetchState=PrefetchState.Idle;
	bool prefetchRequested;
	int prefetchRequestBar;
	int prefetchRequestGen;

	// An underrun is this thread waiting for disk. Waiting forever
	// froze Play's reset, which holds the same locks, and the reset
	// was exactly what would have supplied the missing frames.
	const int UnderrunDiskWaitMs=30;

	// And the in-memory half of the same stall: TryRender can hold the
	// render lock for as long as a plugin takes to come home, and the
	// mixer's read needs that lock.
	const int UnderrunGateWaitMs=50;
	long underrunSilences;

	// Tail of a disk underrun that had to be rendered live.
	readonly float[] liveTailScratch=new float[4096];
	readonly RenderSpans liveTailSpans=new(64);

	// Owns its threads: creating the pump starts rendering ahead.
	public AudioRenderAheadPump(NaiveSongRenderer songRenderer,BounceWorker bounceWorker) {
		renderer=songRenderer;
		this.bounceWorker=bounceWorker;
		thread=new Thread(FillLoop) { IsBackground=true,Name="AudioRenderAhead",Priority=ThreadPriority.Normal };
		thread.Start();
		prefetchThread=new Thread(PrefetchLoop) { IsBackground=true,Name="AudioDiskPrefetch",Priority=ThreadPriority.BelowNormal };
		prefetchThread.Start();
	}

	// Read by UI-thread drawing while the mixer thread writes it, so it
	// carries no lock of its own: a draw that lost a race would stall
	// the mixer it is waiting on. Forwarding the reference is safe
	// because every method on the class protects itself.
	public PlayheadTimeline Timeline=>timeline;

	// Frame accounting shared between the mixer thread (which adds) and
	// whatever thread asks how far the audible playhead has come (which
	// reads), so it rides the same lock as the ring it counts.
	public long ConsumedFrames { get { lock(ringLock)return consumedFrames; } }

	// The renderer's stream position for an audible frame, or -1 when
	// no origin is known yet or playback comes from disk.
	public long RendererStreamAt(long audibleFrame) {
		lock(ringLock)return rendererStreamOffset==long.MinValue||diskMode?-1:audibleFrame+rendererStreamOffset;
	}

	public bool DiskMode { get { return diskMode; } }

	public void Play(double fromBar) {
		if(!UserPreferences.RenderAheadEnabled) {
			playing=false;
			lock(diskLock) {
				diskMode=false;
				diskGeneration++;
				lock(ringLock) {
					timeline.Reset();
					consumedFrames=0;
					rendererStreamOffset=long.MinValue;
					playGeneration++;
				}
			}
			renderer.Play(fromBar);
			return;
		}
		// The cast truncates toward zero, so -0.5 becomes bar 0.
		var fromWhole=(int)fromBar;
		var loopLength=renderer.LengthBars;
		// A tap wanted means backings are owed on them; a song that is
		// still valid only to bar 3 renders live or it plays that bar
		// twice.
		var useDisk=loopLength>0&&bounceWorker.ValidThroughBar>=loopLength&&!AudioTaps.AnyWanted()&&renderer.Loop==TransportLoop.Bars;
		// Only live playback starts the renderer. Disk playback reads the bounced WAV instead.
		if(!useDisk)renderer.Play(fromBar);
		lock(diskLock) {
			if(useDisk) {
				diskLengthBars=loopLength;
				// Wraps any start bar into the loop. For example, fromWhole -1 with a 4-bar loop
				// gives ((-1%4)+4)%4 = 3.
				diskBar=((fromWhole%loopLength)+loopLength)%loopLength;
				diskFrameInBar=0;
				diskBarLoaded=-1;
			}
			// Bumped even for live play, so a bar read or prefetch already in flight is dropped
			// when it returns.
			diskGeneration++;
			diskMode=useDisk;
			lock(ringLock) {
				writePos=0;
				available=0;
				// A fill slice rendered before this reset sees the new generation and is thrown
				// away.
				playGeneration++;
				timeline.Reset();
				consumedFrames=0;
				rendererStreamOffset=long.MinValue;
			}
		}
		// Set only after the ring is empty, so the fill loop starts from a clean ring.
		playing=true;
		fillWake.Set();
	}

	// True once `frames` of the current song are buffered, `timeoutMs`
	// at most. Also true when render-ahead is off or nothing plays: both
	// are cases where no fill is coming and nobody may wait for one.
	public bool WaitForBuffered(int frames,int timeoutMs) {
		if(!UserPreferences.RenderAheadEnabled||!playing)return true;
		// available never exceeds RingFrames, so a larger request could only ever time out.
		frames=Math.Min(frames,RingFrames);
		var deadline=Environment.TickCount64+Math.Max(0,timeoutMs);
		lock(ringLock) {
			while(available<frames) {
				var remaining=deadline-Environment.TickCount64;
				if(remaining<=0)return false;
				// The 20 ms cap makes the deadline get rechecked even if no publish pulses the
				// lock.
				Monitor.Wait(ringLock,(int)Math.Min(remaining,20));
			}
			return true;
		}
	}

	public void Stop() {
		playing=false;
		lock(diskLock) {
			// In disk mode the renderer was never started, so there is nothing to stop.
			if(!diskMode)renderer.Stop();
		}
	}

	// Called from the mixer thread inside FillSample.
	public void ReadInto(float[] dest,int frames) {
		if(!UserPreferences.RenderAheadEnabled) {
			// Spans and the stream origin move under the ring's lock.
			renderer.Render(dest,frames,readSpans);
			lock(ringLock) {
				readSpans.CommitTo(timeline);
				// Computed before consumedFrames grows, so the block's first frame maps to
				// StreamStart.
				if(readSpans.StreamStart>=0)rendererStreamOffset=readSpans.StreamStart-consumedFrames;
				consumedFrames+=frames;
			}
			return;
		}
		int done;
		lock(ringLock) {
			done=Math.Min(frames,available);
			if(done>0) {
				// The oldest unread frame sits `available` behind the write position. For example,
				// writePos 100 and available 300 give (100-300+33075)%33075 = 32875.
				var start=(writePos-available+RingFrames)%RingFrames;
				CopyRing(start,dest,0,done);
				available-=done;
				consumedFrames+=done;
			}
		}
		var missing=frames-done;
		if(missing<=0)return;
		Interlocked.Increment(ref underruns);
		Interlocked.Add(ref underrunFrames,missing);
		// A mix-thread WAV read is exactly what this class exists to
		// prevent, so disk mode serves from memory first.
		if(diskMode&&ServeUnderrunFromDisk(dest,done,missing))return;
		// Never a blind renderer.Render here: a long plugin block would
		// stand the mixer up for its full length.
		if(!renderer.TryRender(underrunScratch,missing,readSpans,UnderrunGateWaitMs)) {
			NoteUnderrunSilence(missing);
			Array.Clear(dest,done*2,missing*2);
			return;
		}
		lock(ringLock) {
			PublishLocked(underrunScratch,missing,readSpans);
			var fromStart=(writePos-available+RingFrames)%RingFrames;
			CopyRing(fromStart,dest,done,missing);
			available-=missing;
			consumedFrames+=missing;
		}
	}

	public long UnderrunSilences { get { return Interlocked.Read(ref underrunSilences); } }
	void NoteUnderrunSilence(int frames) {
		var total=Interlocked.Increment(ref underrunSilences);
		// Logs the first three and then every hundredth, so a stuck plugin cannot flood the
		// console.
		if(total<=3||total%100==0)Console.WriteLine("[audio] underrun played "+frames+" frames of silence: the renderer is busy"+(renderer.IsRenderStuck?" inside a plugin that stopped responding":"")+" ("+total+" so far)");
	}

	void PublishLocked(float[] src,int frames,RenderSpans spans) {
		// The first block of a playback fixes the origin: the offset is
		// between stream positions and consumed frames.
		if(spans.StreamStart>=0) {
			// This block becomes audible at consumedFrames+available. For example, StreamStart
			// 88200, consumed 1000 and available 500 give an offset of 86700, so audible frame
			// 1500 maps back to 88200.
			rendererStreamOffset=spans.StreamStart-(consumedFrames+available);
			// Cleared so later blocks of the same playback keep the first origin.
			spans.StreamStart=-1;
		}
		CopyIntoRing(writePos,src,frames);
		writePos=(writePos+frames)%RingFrames;
		available+=frames;
		spans.CommitTo(timeline);
		Monitor.PulseAll(ringLock);
	}

	void CopyRing(int readPos,float[] dest,int destOffset,int frames) {
		var first=Math.Min(frames,RingFrames-readPos);
		Array.Copy(ring,readPos*2,dest,destOffset*2,first*2);
		var second=frames-first;
		if(second>0)Array.Copy(ring,0,dest,(destOffset+first)*2,second*2);
	}

	void FillLoop() {
		while(running) {
			if(!playing) {
				fillWake.WaitOne(20);
				continue;
			}
			if(diskMode) {
				bool progressed;
				try { using(Telemetry.Scope("Audio.RenderAhead.DiskFill"))progressed=FillFromDiskStep(); }
				catch(Exception ex) { NoteFillFailure(ex);continue; }
				// Nothing was produced and nothing had to be read: every
				// bar is ahead of the play head already.
				if(!progressed)Thread.Sleep(10);
				continue;
			}
			int free;
			int generation;
			lock(ringLock) {
				free=RingFrames-available;
				generation=playGeneration;
			}
			if(free<FillSliceFrames) {
				Thread.Sleep(10);
				continue;
			}
			try {
				var started=Stopwatch.GetTimestamp();
				using(Telemetry.Scope("Audio.RenderAhead.Fill"))renderer.Render(scratch,FillSliceFrames,fillSpans);
				Interlocked.Add(ref renderTicks,Stopwatch.GetTimestamp()-started);
				Interlocked.Add(ref renderedFrames,FillSliceFrames);
			}
			catch(Exception ex) { NoteFillFailure(ex);continue; }
			lock(ringLock) {
				// Play reset the ring while this slice rendered, so the slice belongs to the old
				// position.
				if(playGeneration!=generation)continue;
				PublishLocked(scratch,FillSliceFrames,fillSpans);
			}
		}
	}

	long renderTicks;
	long renderedFrames;

	public long Underruns { get { return Interlocked.Read(ref underruns); } }
	public long UnderrunFrames { get { return Interlocked.Read(ref underrunFrames); } }
	public (long Ticks,long Frames) RenderCost { get { return (Interlocked.Read(ref renderTicks),Interlocked.Read(ref renderedFrames)); } }

	void NoteFillFailure(Exception ex) {
		// A throw escaping FillLoop ends the thread and leaves the song
		// silent, so a failed chunk is logged and skipped.
		renderFailures++;
		if(renderFailures<=3||renderFailures%100==0)Console.WriteLine("[audio] render-ahead chunk failed ("+renderFailures+" so far), skipped: "+ex);
		Thread.Sleep(10);
	}

	// Returns whether it did anything (a frame, or a bar it had to
	// load); false means only that there is nothing to do this instant.
	bool FillFromDiskStep() {
		int bar,generation;
		lock(diskLock) {
			// Returns true so FillLoop re-checks the mode at once instead of sleeping.
			if(!diskMode)return true;
			if(TryMakeCurrentLocked(diskBar)) {
				int got;
				// Two nested locks, in the documented order.
				lock(ringLock) {
					// The ring is full, so FillLoop backs off for 10 ms.
					if(RingFrames-available<FillSliceFrames)return false;
				}
				got=ProduceFromDiskLocked(scratch,FillSliceFrames,fillSpans);
				if(got>0)lock(ringLock) { PublishLocked(scratch,got,fillSpans); }
				return true;
			}
			bar=diskBar;
			generation=diskGeneration;
		}
		// The read runs outside diskLock so the mixer's underrun path is not held up by disk I/O.
		var ok=ReadBar(bar,fillReader,ref spareLeft,ref spareRight,out var frames);
		lock(diskLock) {
			// The play head moved or a prefetch installed this bar meanwhile, so the result is
			// dropped.
			if(!diskMode||diskGeneration!=generation||diskBar!=bar||diskBarLoaded==bar)return true;
			if(ok)InstallCurrentLocked(bar,ref spareLeft,ref spareRight,frames);
			else FallBackToLiveLocked();
			Monitor.PulseAll(diskLock);
		}
		return true;
	}

	void FallBackToLiveLocked() {
		diskMode=false;
		diskGeneration++;
		// Live rendering resumes at the bar the disk could not supply.
		renderer.Play(diskBar);
	}

	bool ServeUnderrunFromDisk(float[] dest,int destFrame,int shortfall) {
		lock(diskLock) {
		if(!diskMode)return false;
		var deadline=Environment.TickCount64+UnderrunDiskWaitMs;
		while(true) {
			var inRing=TakeFromRingLocked(dest,destFrame,shortfall);
			destFrame+=inRing;
			shortfall-=inRing;
			if(shortfall==0)return true;
			// Monitor.Wait releases diskLock, which lets the fill and prefetch threads install
			// bars. Both pulse this lock.
			if(!diskMode||CanServeFromMemoryLocked(shortfall))break;
			var remaining=deadline-Environment.TickCount64;
			if(remaining<=0)break;
			Monitor.Wait(diskLock,(int)remaining);
		}
		var fromDisk=ProduceFromDiskLocked(underrunScratch,shortfall,readSpans);
		// The disk ran out partway, so the remaining frames come from the live renderer.
		if(fromDisk<shortfall) {
			if(diskMode)FallBackToLiveLocked();
			var tail=shortfall-fromDisk;
			if(!renderer.TryRender(liveTailScratch,tail,liveTailSpans,UnderrunGateWaitMs)) {
				NoteUnderrunSilence(tail);
				lock(ringLock) {
					PublishLocked(underrunScratch,fromDisk,readSpans);
					var s=(writePos-available+RingFrames)%RingFrames;
					CopyRing(s,dest,destFrame,fromDisk);
					available-=fromDisk;
					consumedFrames+=fromDisk;
				}
				// The disk's span is published; the rest plays as silence.
				Array.Clear(dest,(destFrame+fromDisk)*2,tail*2);
				return true;
			}
			// The live tail is appended after the disk frames. Its spans are appended too, so the
			// timeline covers both parts.
			Array.Copy(liveTailScratch,0,underrunScratch,fromDisk*2,tail*2);
			for(int i=0;i<liveTailSpans.Count;i++)readSpans.Add(liveTailSpans.SongFrameAt(i),liveTailSpans.FramesAt(i),liveTailSpans.BarFramesAt(i));
		}
		lock(ringLock) {
			PublishLocked(underrunScratch,shortfall,readSpans);
			var start=(writePos-available+RingFrames)%RingFrames;
			CopyRing(start,dest,destFrame,shortfall);
			available-=shortfall;
			consumedFrames+=shortfall;
		}
		return true;
		}
	}

	// Whether the next `frames` would all be servable without the disk loop
	// touching the WAV. Walks whole bars from the current position: frames
	// left in the current bar, then the next one.
	bool CanServeFromMemoryLocked(int frames) {
		var bar=diskBar;
		var inBar=diskFrameInBar;
		// At most two bars are examined, the current one and the single prefetched next bar,
		// because no further bar can be in memory.
		for(int guard=0;guard<2&&frames>0;guard++) {
			int barFrames;
			if(diskBarLoaded==bar)barFrames=diskBarFrames;
			else if(PrefetchReadyForLocked(bar))barFrames=prefetchFrames;
			else return false;
			// For example, a 88200-frame bar entered at frame 88000 covers only 200 of the
			// requested frames.
			frames-=barFrames-inBar;
			inBar=0;
			bar=NextBar(bar);
		}
		return frames<=0;
	}

	// Copy of the ring's copy for the underrun path, which holds
	// diskLock: the lock order (disk before ring) is the same one the
	// fill step uses.
	int TakeFromRingLocked(float[] dest,int destFrame,int frames) {
		lock(ringLock) {
			var n=Math.Min(frames,available);
			if(n>0) {
				var start=(writePos-available+RingFrames)%RingFrames;
				CopyRing(start,dest,destFrame,n);
				available-=n;
				consumedFrames+=n;
			}
			return n;
		}
	}

	// The disk half of playback, under diskLock: WAV frames straight
	// from the primed arrays, a bar at a time.
	int ProduceFromDiskLocked(float[] dest,int frames,RenderSpans spans) {
		spans.Clear();
		if(!diskMode)return 0;
		var barFrames=renderer.BarFrames;
		int made=0;
		while(made<frames&&TryMakeCurrentLocked(diskBar)) {
			var count=Math.Min(frames-made,diskBarFrames-diskFrameInBar);
			// Song position is bar times bar length plus offset. For example, bar 3, 88200-frame
			// bars and offset 100 give 264700.
			spans.Add((long)diskBar*barFrames+diskFrameInBar,count,barFrames);
			for(int i=0;i<count;i++) {
				var f=diskFrameInBar+i;
				// Dividing by 32768 maps 16-bit samples into [-1, 1): -32768 gives -1.0 and 32767
				// gives about 0.99997.
				dest[(made+i)*2]=diskBarLeft[f]/32768f;
				dest[(made+i)*2+1]=diskBarRight[f]/32768f;
			}
			made+=count;
			diskFrameInBar+=count;
			if(diskFrameInBar>=diskBarFrames) {
				diskFrameInBar=0;
				diskBar=NextBar(diskBar);
			}
		}
		return made;
	}

	// True when `bar` is decoded in the arrays. Consumes a finished
	// prefetch into the spares and swaps, so the fill thread's next
	// bar is usually already in memory.
	bool TryMakeCurrentLocked(int bar) {
		if(diskBarLoaded==bar)return true;
		if(!PrefetchReadyForLocked(bar))return false;
		// Reset before installing, because the install immediately requests a prefetch of the
		// following bar.
		prefetchState=PrefetchState.Idle;
		InstallCurrentLocked(bar,ref prefetchLeft,ref prefetchRight,prefetchFrames);
		return true;
	}

	bool PrefetchReadyForLocked(int bar)=>prefetchState==PrefetchState.Ready&&prefetchBar==bar&&prefetchGen==diskGeneration;

	void InstallCurrentLocked(int bar,ref short[] left,ref short[] right,int frames) {
		(diskBarLeft,left)=(left,diskBarLeft);
		(diskBarRight,right)=(right,diskBarRight);
		diskBarFrames=frames;
		diskBarLoaded=bar;
		RequestPrefetchLocked(NextBar(bar));
	}

	/// <summary>
	/// After the last bar the loop wraps to bar 0.
	/// </summary>
	int NextBar(int bar)=>bar+1<diskLengthBars?bar+1:0;

	void RequestPrefetchLocked(int bar) {
		// Skips a bar that is already current, ready, or being read for this generation.
		if(bar==diskBarLoaded||PrefetchReadyForLocked(bar)||(prefetchState==PrefetchState.Reading&&prefetchBar==bar&&prefetchGen==diskGeneration))return;
		prefetchRequested=true;
		prefetchRequestBar=bar;
		prefetchRequestGen=diskGeneration;
		prefetchWake.Set();
	}

	bool ReadBar(int bar,WavStereo16Reader reader,ref short[] left,ref short[] right,out int frames) {
		var barFrames=renderer.BarFrames;
		// The arrays are replaced only when they are too short. Otherwise they are reused as they
		// are.
		if(left.Length<barFrames||right.Length<barFrames) {
			left=new short[barFrames];
			right=new short[barFrames];
		}
		// A read that reports no frames has nothing loaded; it has to
		// mean "try as live" here.
		if(bounceWorker.TryReadBarFromDisk(bar,reader,left,right,out frames))return frames>0;
		// A bar longer than the buffer reports the length it needs and
		// is re-read here into arrays large enough to hold it.
		if(frames>left.Length) {
			left=new short[frames];
			right=new short[frames];
			return bounceWorker.TryReadBarFromDisk(bar,reader,left,right,out frames)&&frames>0;
		}
		return false;
	}

	void PrefetchLoop() {
		while(running) {
			prefetchWake.WaitOne(250);
			int bar,generation;
			lock(diskLock) {
				if(!prefetchRequested)continue;
				prefetchRequested=false;
				// A request from before the latest Play or fallback is stale and dropped.
				if(!diskMode||prefetchRequestGen!=diskGeneration)continue;
				bar=prefetchRequestBar;
				generation=prefetchRequestGen;
				// Marked Reading before the read, so RequestPrefetchLocked does not queue the same
				// bar again.
				prefetchState=PrefetchState.Reading;
				prefetchBar=bar;
				prefetchGen=generation;
			}
			var ok=false;
			int frames=0;
			try { ok=ReadBar(bar,prefetchReader,ref prefetchLeft,ref prefetchRight,out frames); }
			catch(Exception ex) { Console.WriteLine("[audio] disk prefetch of bar "+bar+" failed: "+ex.Message); }
			lock(diskLock) {
				prefetchFrames=frames;
				// Failed is never Ready, so the fill step reads that bar itself.
				prefetchState=ok?PrefetchState.Ready:PrefetchState.Failed;
				Monitor.PulseAll(diskLock);
			}
		}
	}

	// Called under ringLock. Splits across the wrap.
	void CopyIntoRing(int pos,float[] src,int frames) {
		var first=Math.Min(frames,RingFrames-pos);
		Array.Copy(src,0,ring,pos*2,first*2);
		var second=frames-first;
		if(second>0)Array.Copy(src,first*2,ring,0,second*2);
	}

	public void Dispose() {
		running=false;
		fillWake.Set();
		prefetchWake.Set();
		// No teardown while the fill thread can still render or the
		// prefetch thread can still read: both joins are always tried.
		if(thread.Join(500)&prefetchThread.Join(500)) {
			fillWake.Dispose();
			prefetchWake.Dispose();
		}
	}
}
