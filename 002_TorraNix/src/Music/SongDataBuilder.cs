/*
 * Turns queued SongTrace entries into SongData by draining a shared concurrent queue, either on
 * the calling thread or on one worker thread per processor. Each result, possibly null, is passed
 * to a single callback on the thread that built it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace TorraNix.Music;

public class SongDataBuilder
{
    private readonly int threads = Environment.ProcessorCount;

    public ConcurrentQueue<SongTrace> traces;
    private Action<SongData> onSongFinished;

    public SongDataBuilder()
    {
        traces = new ConcurrentQueue<SongTrace>();
    }

    public void EnqueueSongTrace(SongTrace trace)
    {
        this.traces.Enqueue(trace);
    }

    public void SetOnSongFinished(Action<SongData> onFinished)
    {
        this.onSongFinished = onFinished;
    }

    public void ProcessParallel()
    {
        List<Thread> processes = new List<Thread>();
        for (int i = 0; i < threads; ++i)
        {
            var thread = new Thread(Process);
            processes.Add(thread);
            thread.Start();
        }
        
        for (int i = 0; i < threads; ++i)
        {
            processes[i].Join();
        }
    }

    public void Process()
    {
        // Without a callback nothing is dequeued, so SetOnSongFinished must be called before
        // Process or ProcessParallel.
        if (onSongFinished == null)
        {
            return;
        }
        
        if (traces != null)
        {
            // If another worker takes the last item between the check and TryDequeue, the call
            // fails and the loop checks again. Traces enqueued after the queue is seen empty are
            // left unprocessed.
            while (!traces.IsEmpty)
            {
                if (traces.TryDequeue(out var toProcess))
                {
                    onSongFinished(SongData.Build(toProcess.file, toProcess.searchPath));
                }
            }
        }
    }
}
public class SongTrace
{
    public FileInfo file;
    public string searchPath;
    public SongTrace(FileInfo file, string searchPath)
    {
        this.file = file;
        this.searchPath = searchPath;
    }
}
