namespace DalveRel;

/// <summary>
/// What the player is saying and hearing, shared between threads.
/// </summary>
sealed class VoiceState
{
    long _receiveRevision;
    readonly bool[] _listen = [true, true, true, true];
    readonly object _transmitGate = new();
    /// <summary>
    /// Bumped on every change that affects transmitting, so any permit taken earlier stops passing
    /// Allows.
    /// </summary>
    long _transmitRevision;
    VoiceChannel _speak;
    bool _mic = true, _ptt = true, _down;

    public float MicGain { get; set; } = 1f;
    public float OutputGain { get; set; } = 1f;
    public float VadThreshold { get; set; } = 0.015f;
    public bool Spatial { get; set; } = true;

    public string MicDevice { get; set; } = "";
    public string SpeakerDevice { get; set; } = "";

    public long ReceiveRevision => Interlocked.Read(ref _receiveRevision);

    public VoiceChannel SpeakChannel
    {
        get { lock (_transmitGate) return _speak; }
        set { lock (_transmitGate) { if (_speak != value) _transmitRevision++; _speak = value; } }
    }

    public bool MicEnabled
    {
        get { lock (_transmitGate) return _mic; }
        set { lock (_transmitGate) { if (_mic != value) _transmitRevision++; _mic = value; } }
    }

    public bool PushToTalk
    {
        get { lock (_transmitGate) return _ptt; }
        set { lock (_transmitGate) { if (_ptt != value) _transmitRevision++; _ptt = value; } }
    }

    public bool PttDown
    {
        set { lock (_transmitGate) { if (_down != value) _transmitRevision++; _down = value; } }
    }

    /// <summary>
    /// All fields are read under one lock so the revision matches the flags. Transmit means the mic
    /// is on and either push-to-talk is off or the key is held.
    /// </summary>
    public (long revision, VoiceChannel channel, bool transmit, bool push) CapturePermit()
    {
        lock (_transmitGate)
            return (_transmitRevision, _speak, _mic && (!_ptt || _down), _down);
    }

    /// <summary>
    /// True only while the sampled audio still belongs to the channel the
    /// player is currently speaking on: any channel switch or gate release
    /// makes a mid-frame chunk incompletely captured under the permit, so
    /// it must be discarded.
    /// </summary>
    public bool Allows(long revision, VoiceChannel channel)
    {
        lock (_transmitGate)
            return revision == _transmitRevision && channel == _speak &&
                   _mic && (!_ptt || _down);
    }

    /// <summary>
    /// Closes the current transmit permit and releases push-to-talk.
    /// Listen settings remain intact.
    /// </summary>
    public void InvalidateTransmit()
    {
        lock (_transmitGate)
        {
            // This is incremented even when nothing else changed, so every outstanding permit is
            // voided.
            _transmitRevision++;
            _down = false;
        }
    }

    public bool Listening(VoiceChannel channel)
    {
        int index = (int)channel;
        return index >= 0 && index < _listen.Length && _listen[index];
    }

    /// <summary>
    /// Out-of-range channels and unchanged values return early without bumping the receive
    /// revision.
    /// </summary>
    public void SetListening(VoiceChannel channel, bool value)
    {
        int index = (int)channel;
        if (index < 0 || index >= _listen.Length || _listen[index] == value) return;
        _listen[index] = value;
        Interlocked.Increment(ref _receiveRevision);
    }

    /// <summary>
    /// One bit at the channel's index, so Guild gives 4. It is zero while the mic is off.
    /// </summary>
    public byte TxMask => (byte)(MicEnabled ? 1 << (int)SpeakChannel : 0);
    public byte RxMask
    {
        // With all four channels heard this is 0x0F.
        get { byte m = 0; for (int i = 0; i < _listen.Length; i++) if (_listen[i]) m |= (byte)(1 << i); return m; }
    }
}
