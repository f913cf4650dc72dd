/*
 * Sends one file over a serial port with the ZMODEM protocol, driven by repeated calls to doTasks.
 * The session moves through phases kept in fields: ZRQINIT every two seconds until a ZRINIT
 * arrives, then ZSINIT until a ZACK, then a ZFILE header with file information, then data frames
 * sent from whatever offset the receiver asks for, and finally ZFIN. The field zrqinits_sent
 * counts ZRQINIT sends and also later failed file or ZFIN attempts, and the session ends once it
 * reaches ZRQ_MAX. Header and data framing, the Txhdr and Rxhdr buffers and the CRC and escaping
 * flags come from the inherited Zmodem members.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Text;
using Microsoft.SPOT;

namespace ELRARIO.FileTransfer
{
    public class ZmodemSender : Zmodem
    {
       // members
        private const int ZRQ_MAX = 10;
        private const int ZRQ_TIMEOUT = 2;
        /// <summary>
        /// Minimum gap between ZRQINIT sends, compared against time-of-day differences in
        /// sendZRQInit.
        /// </summary>
        private static TimeSpan tsZRQTimeout = new TimeSpan(0, 0, ZRQ_TIMEOUT);
        private string fileName;
        private SerialPort sPort;
        /// <summary>
        /// Size of txbuff and upper clamp for the receiver's advertised buffer length.
        /// </summary>
        private ushort MAX_BLOCK=8192;
        /// <summary>
        /// Starting value of Tframlen, so a data frame read is never larger than 1024 bytes; also
        /// the fallback when Rxbuflen would be zero.
        /// </summary>
        private ushort MAX_TXFRAME=1024;
        private bool inTransfer;
        private bool allDone;
        /// <summary>
        /// Time of the last ZRQINIT; set in the constructor, so the first ZRQINIT waits about two
        /// seconds.
        /// </summary>
        private TimeSpan tsStart;
        private int zrqinits_sent;
        private byte[] txbuff;
        private byte[] rxbuff;
        private int count;
        private int Rxflags=0;
        private int Rxflags2=0;
        private bool Wantfcs32;
        /// <summary>
        /// After getZRInit clamps it, this is the number of file bytes read for each data frame.
        /// </summary>
        private ushort Rxbuflen;
        private ushort Txwindow;
        private ushort Tframlen;
        private ushort blklen;
        private ushort blkopt;
        private byte Lzconv;
        private byte Lzmanag;
        private byte Lztrans;
        private byte Lskipnocor;
        private int errors;
        private FileStream fs;
        /// <summary>
        /// True only when the receiver advertised a nonzero buffer length; it forces ZCRCW frame
        /// ends and a ZDATA header before every frame.
        /// </summary>
        private bool rxBuffIsSet=false;
        /// <summary>
        /// Reference point for the ZFILE modification time, sent as seconds since 1970 in octal.
        /// </summary>
        private DateTime epoch=new DateTime(1970,01,01);
        private bool fsOpen=false;
        /// <summary>
        /// File offset just past the last byte sent; carried in the ZDATA and ZEOF headers.
        /// </summary>
        private uint bytes_sent;

        public ZmodemSender(SerialPort port, string filename):base()
        {
            sPort = port;
            fileName = filename;
            inTransfer = false;
            allDone = false;
            zrqinits_sent = 0;
            txbuff = new byte[MAX_BLOCK];
            rxbuff = new byte[128];
            count = 0;
            tsStart = DateTime.Now.TimeOfDay;
            // Placeholder until a ZRINIT supplies the receiver's value.
            Rxbuflen=16384;
            Tframlen=MAX_TXFRAME;
            blklen=128;
            blkopt=0;
            // Requests 32-bit CRC, which getZRInit enables only if the receiver also sets CANFC32.
            Wantfcs32=true;
            Lzconv=0;
            Lzmanag=0;
            Lztrans=0;
            Lskipnocor=0;

            // Init Zmodem
            Zmodem.Init(false); // 'false' turns off canasc in the stohdr routine.

        }
        
        /// <summary>
        /// Returns true while the caller should keep calling and false when the session ends,
        /// whether through success after ZFIN, a missing file, or too many attempts. Phases can
        /// chain in a single call: a ZACK to ZSINIT sets inTransfer, and the file send and ZFIN
        /// then run before this call returns.
        /// </summary>
        public bool doTasks()
        {
            // Send ZRQ INIT until we get a ZRINIT.
            if (!inTransfer & zrqinits_sent < ZRQ_MAX)
            {   // send protocol initiator ZRQINIT.
                // sendZRQInit returns -1 when the two-second gap has not passed, so getZRInit only
                // waits for a reply right after a fresh ZRQINIT.
                if (sendZRQInit() > 0)
                {   // get response from other party ZRINIT
                    if (getZRInit())
                    {
                        Debug.Print("Got ZRINIT Message.");
                        // send init ZSINIT
                        byte[] temp=System.Text.Encoding.UTF8.GetBytes("0");
                        // The one-byte string "0" goes out as the ZSINIT data subpacket, so
                        // attn_len is 1.
                        if (sendZSInit(ref temp, (ushort)temp.Length) == 0)
                        {
                            inTransfer = true;
                            Debug.Print("Got ACK to our ZSINIT");
                        }
                        
                    }
               }
            }

            // Checked on every call, so repeated failures later in the session, which also raise
            // the counter, end the session here.
            if (!(zrqinits_sent < ZRQ_MAX))
            {
                Debug.Print("Too Many Attempts, quitting.");
                return false;
            }

            // Files send started (we got ZACK)
            if (inTransfer && !allDone) {
                // send the file
                if(!File.Exists(fileName))
                {   // file doesn't exist
                    Debug.Print("File Does Not Exist, exiting");
                    return false;
                }

                FileInfo fi=new FileInfo(fileName);
                // sendZFile returns 0 after ZRINIT or ZSKIP; on failure the next call starts again
                // from the ZFILE header.
                if (sendZFile(fi) == 0)
                {
                    allDone = true;
                }
                else
                {
                    zrqinits_sent++;
                }           
            }

            // send end of session when we're all done
            if (allDone)
            {

                // Repeated on each call until the receiver answers with ZFIN or the attempt cap is
                // reached.
                if (sendZFIN() == 0)
                {
                    Debug.Print("OVER AND OUT");
                    return false;
                }

                zrqinits_sent++;
            }

            
            // True here means the session is still in progress.
            return true;
        }

        #region Tasks
        /// <summary>
        /// Example: with tsStart at 10:00:00 and the time now 10:00:01.5, it returns -1 and sends
        /// nothing; at 10:00:02 it resets tsStart, clears pending input, sends a hex ZRQINIT header
        /// and counts it.
        /// </summary>
        private int sendZRQInit()
        {            
            // Timing stuff - send out ZRQINIT every 2 seconds or so until 
            // we get a ZRINIT back
            TimeSpan tsNow = DateTime.Now.TimeOfDay;
            if ((tsNow - tsStart) < tsZRQTimeout)
            {
                return -1;
            }

            tsStart = tsNow;

            // Send ZRQINIT out protocol initiator
            Debug.Print("Sending init...");
            purgeline(sPort);    // drop ZRINITs answering earlier ZRQINITs
            zshhdr(sPort, ZRQINIT, ref Txhdr);
            zrqinits_sent++;

            // Only prints; the quit itself happens in doTasks' counter check.
            if(zrqinits_sent==ZRQ_MAX)
                Debug.Print("Too Many ZRinits issued, aborting zmodem transfer");
            
            return 1;
        }

        /// <summary>
        /// Reads a single header and returns true only for ZRINIT, after taking the receiver's
        /// capabilities into the CRC, escaping, buffer and block-length fields.
        /// </summary>
        private bool getZRInit()
        {
            uint rxpos=0;
            switch(zgethdr(sPort, ref Rxhdr, 0, ref rxpos))
            {
                case ZCHALLENGE:
                    /* Echo receiver's challenge numbers */
                    stohdr(rxpos);
                    zshhdr(sPort, ZACK, ref Txhdr);
                    return false;
                case  ZCOMMAND:
                    /* They didn't see out ZRQINIT */
                    return false;
                case ZRINIT:
                    // ZF0 carries the capability flags tested below; ZF1 is kept as the second
                    // flag byte.
                    Rxflags = Rxhdr[ZF0] & 0xFF;
                    Rxflags2 = Rxhdr[ZF1] & 0xFF;
                    // 32-bit CRC is used only when it is both wanted and offered by the receiver.
                    Txfcs32 = (Wantfcs32 && (Rxflags & CANFC32)==CANFC32);
                    bool save_zctlesc = Zctlesc;
                    Zctlesc = (Rxflags & ESCCTL)==ESCCTL;
                    if(Zctlesc != save_zctlesc)
                        zsendline_init();   // re-init zsendline tab
                    
                    // Checking some options.


                    // Receiver Buffer Length
                    Rxbuflen = (ushort)((Rxhdr[ZP0] & 0xFF) + ((Rxhdr[ZP1]<<8) & 0xFF00));
                    // A zero length means the receiver gave no buffer limit; rxBuffIsSet then
                    // stays false, but the clamps below still give Rxbuflen a nonzero value.
                    if (Rxbuflen > 0)
                        rxBuffIsSet=true;

                    // Does the receiver support full duplex?
                    if ((Rxflags & CANFDX)==CANFDX)
                    {
                        /// Receiver can: receive info while sending
                        /// We will not use this facility.
                        /// Right now, we just suppose we don't have this capability
                    }
                    else
                    {
                        /// Receiver cannot: must stop sending to recv info.
                        Txwindow = 0;
                    }
                    
                    // Examples: an advertised 0 or 16 becomes 8192 here and then 1024 from
                    // Tframlen; 2048 becomes 1024; 512 stays 512.
                    if(Rxbuflen<32 || Rxbuflen>MAX_BLOCK)
                    {
                        Rxbuflen = MAX_BLOCK;
                    }

                    // Set this length as a maximum frame length
                    
                    if (Rxbuflen > Tframlen)
                        Rxbuflen = Tframlen;                    
                    if (Rxbuflen == 0)                    
                        Rxbuflen = MAX_TXFRAME;
                    
                    Debug.Print("getZRinit(): Rxbuflen= " + Rxbuflen.ToString());
                    // Sets blklen from the baud rate: 9600 baud gives 1024 and 2400 baud gives
                    // 512. It is then capped by Rxbuflen and by blkopt, where 0 means no cap.
                    if(blklen<1024)
                    {   // Overwrite user block length
                        if(sPort.BaudRate>300) blklen = 256;
			            if(sPort.BaudRate>1200) blklen = 512;
			            if(sPort.BaudRate>2400) blklen = 1024;
                    }
                    if(blklen > Rxbuflen) blklen = Rxbuflen;
                    if(blkopt>0 && blklen>blkopt) blklen = blkopt;
                    Debug.Print("getZRinit(): blklen= " + blklen.ToString());
                    
                    Debug.Print("getZRinit(): Txwindow=" + Txwindow.ToString());
                    return true;

                // These replies fail quietly; the next doTasks call retries with another ZRQINIT.
                case TIMEOUT:
                case ZRQINIT:
                case ZCAN:
                    return false;

                case ERROR:
                default:
                    break;
            }
   
            // Only ERROR and unrecognised headers reach this point, and they are answered with
            // ZNAK.
            zshhdr(sPort, ZNAK, ref Txhdr);
            return false;
        }

        /// <summary>
        /// Repeats the ZSINIT header and the attention subpacket until a ZACK arrives (returns 0).
        /// ZCAN or ZRINIT return -1, and so does a sixth reply of any other kind, because errors is
        /// reset on every call.
        /// </summary>
        private int sendZSInit(ref byte[] attn, ushort attn_len)
        {
            int c;
            uint rxpos =0;
            errors = 0;

            
            while(true) {
                    stohdr(0);
                    // When control characters must be escaped, the header goes out in hex with
                    // TESCCTL set; otherwise it is sent in binary.
                    if(Zctlesc) {
                        Txhdr[ZF0] |= TESCCTL;
                        zshhdr(sPort, ZSINIT, ref Txhdr);
                    } else {
                        zsbhdr(sPort, ZSINIT, ref Txhdr);
                    }
                    // ZCRCW ends the subpacket and asks the receiver to reply, which the zgethdr
                    // below waits for.
                    ZSDATA (ref attn, attn_len, ZCRCW);
                    switch (c = zgethdr(sPort, ref Rxhdr, 0, ref rxpos)) {
                        case ZCAN:
                            Debug.Print("sendZSInit(): GOT ZCAN");
                            return -1;
                        case ZACK:
                            Debug.Print("sendZSInit(): GOT ZACK");
                            return 0;
                        case ZRINIT:
                            Debug.Print("sendZSInit(): GOT ZRINIT");
                            return -1;
                        case TIMEOUT:
                        case ERROR:
                        default:
Debug.Print("sendZSInit(): IN DEFAULT" + c.ToString());
                            // Replies one to five retry; the sixth makes errors 6 and ends the
                            // loop.
                            if (++errors > 5) {
Debug.Print("sendZSInit(): GOT TOO MANY ERROR");
                                return -1;
                            }
                        break;
                    }
                }
        }

        /// <summary>
        /// Sends a data subpacket with a 32-bit or 16-bit CRC, chosen by the inherited Crc32t flag.
        /// </summary>
        private void ZSDATA(ref byte[] buff, ushort length, byte frameend)
        {
            if (Crc32t)
            {
                zsda32(sPort, ref buff, length, frameend);
            }
            else
            {
                zsdata(sPort, ref buff, length, frameend);
            }
        }

        /// <summary>
        /// Takes num % 8 and puts it in front of the digits so far, then divides by 8. Example: 100
        /// gives 4, then 12 gives 4, then 1, so the result is "144". A num of 0 produces no digits.
        /// </summary>
        private string makeOctalString(uint num)
        {
            StringBuilder sb=new StringBuilder();
            uint temp=0;
            while(num!=0)
            {
                temp = (num%8);
                sb.Insert(0, temp.ToString());
                num = num/8;
            
            }
            return sb.ToString();
        }

        /// <summary>
        /// Sends the ZFILE header and the file information, then handles the receiver's replies.
        /// Each ZRPOS or ZACK sends one data frame from the requested offset and waits again.
        /// ZRINIT (transfer finished) and ZSKIP return 0, the listed failures return -1, and any
        /// other header sends ZFILE again.
        /// </summary>
        private int sendZFile(FileInfo fi)    
        {    
            int c;
            uint rxpos=0;
            StringBuilder octal=new StringBuilder();
            /// Send the file name
            /// Keep it unix style

            StringBuilder sb=new StringBuilder();
 
            // Whole seconds between the file's UTC write time and 1970.
            uint date=(uint)(fi.LastWriteTimeUtc.Subtract(epoch).Ticks/TimeSpan.TicksPerSecond);


            // Receiver, please receive a file      
            while(true) 
            {
                stohdr(0);
                Txhdr[ZF0]=Lzconv;
                Txhdr[ZF1]=Lzmanag;
                if(Lskipnocor>0) Txhdr[ZF1] |= ZMSKNOLOC;
                Txhdr[ZF2]=Lztrans;
                Txhdr[ZF3]=0;
                zsbhdr(sPort, ZFILE, ref Txhdr);

                sb = new StringBuilder();
                // Example layout: "a.txt\0" followed by "1500 " and the octal time, then "\0".
                sb.Append(fi.Name + "\0" + fi.Length + " " + makeOctalString(date) + "\0");

                byte[] info=System.Text.Encoding.UTF8.GetBytes(sb.ToString());
                // The buffer is two bytes longer than the encoded string, and those trailing zero
                // bytes are sent with it.
                byte[] temp=new byte[info.Length+2];
                System.Array.Copy(info, temp, info.Length);
                Debug.Print("Sending ZDATA with string: " + sb.ToString());

                // The whole subpacket, trailing bytes included, must fit in 1024 bytes.
                if(temp.Length>1024)
                {
                    Debug.Print("sendZFile(): File string is too long. Aborting");
                    return -1;
                }

                ZSDATA(ref temp, (ushort)temp.Length, ZCRCW);

                bool resend = false;
                while (!resend)
                {
                    switch(c = zgethdr(sPort, ref Rxhdr, 0, ref rxpos)) 
                    {
                        case ZRINIT:
                            /* Remote ZRINIT may be flushed by ZDATA CRC error */
                            Debug.Print("sendZFile(): got ZRINIT time to move on.");
                            // ZRINIT here means the receiver is done with this file, so the stream
                            // is closed and fsOpen cleared, which lets a later file open a new
                            // stream.
                            try
                            {
                                if(fs!=null) fs.Close();
                            }
                            catch(System.IO.IOException e)
                            {
                                Debug.Print("Problem Closing file after transfer. " + e.ToString());
                            }
                            fsOpen=false;
                            return 0;
                        case ZRQINIT:       // This means the remote is the sender!
                            Debug.Print("sendZFile(): got ZRQINIT remote site is sender!");
                            return -1;
                        case ZCAN:
                            Debug.Print("sendZFile(): got ZCAN");
                            return -1;
                        case TIMEOUT:       /* Give up, if we can't (re) establish connection */
                            Debug.Print("sendZFile(): got TIMEOUT");
                            return -1;
                        case ZABORT:
                            Debug.Print("sendZFile(): got ABORT");
                            return -1;
                        case ZFIN:
                            Debug.Print("sendZFile(): got ZFIN");
                            return -1;
                        case ZCRC:
                            Debug.Print("sendZFile(): got ZCRC");
                            // continue applies to the inner while loop, so the sender waits for
                            // another header without resending ZFILE.
                            continue;
                        case ZSKIP:
                            Debug.Print("sendZFile(): got ZSKIP");
                            return 0;
                        case ZACK:
                            Debug.Print("sendZFile(): got ZACK " + c.ToString() + " with offset " + rxpos.ToString());                        
                            // The transfer advances one frame per receiver header: each ZACK or
                            // ZRPOS sends one frame starting at the offset it carries.
                            if(sendFData(fi, rxpos, ZACK) == 0)                        
                            {                            
                                continue;                        
                            }                        
                            else
                            {
                                return -1;
                            }                    
                        case ZRPOS:                        
                            Debug.Print("sendZFile(): got ZRPOS " + c.ToString() + " with offset " + rxpos.ToString());                        
                            if(sendFData(fi, rxpos, ZRPOS) == 0)
                            {                            
                                continue;                        
                            }                        
                            else
                            {
                                return -1;
                            }                    
                        default:
                            // Leaves the inner loop so the outer loop sends the ZFILE header and
                            // file information again.
                            resend = true;
                            break;
                    }
                }
            
            }
        }

        /// <summary>
        /// Opens the file on first use and resets bytes_sent. On every call it seeks to the
        /// receiver's offset, reads up to Rxbuflen bytes, sends them as one subpacket and sends
        /// ZEOF after a short read. It returns -1 only when the open fails.
        /// </summary>
        private int sendFData(FileInfo fi, uint rxpos, byte lastHdr)
        {
            int num_read;

            // Open file
            if (!fsOpen)
            {
                try
                {
                    fs = File.OpenRead(fi.FullName);
                }
                catch(Exception e)
                {
                    fsOpen=false;
                    Debug.Print(e.ToString());
                    return -1;
                }
                fsOpen=true;
                bytes_sent=0;
            }
            
            // always try to seek now..            
             // Seek to last known ACK's position
            fs.Seek(rxpos, SeekOrigin.Begin);
            // A different offset means the receiver asked for a retransmission or a resume, so the
            // position in the headers is resynchronised.
            if(rxpos!=bytes_sent)
            {
                Debug.Print("sendFData(): Jumping (missed pckt or resume)");
                bytes_sent=rxpos;
            }


            // We read a block worth of stuff
            num_read = fs.Read(txbuff, 0, Rxbuflen);
            // With nothing read, a zero-length ZCRCE frame and then ZEOF at the current offset are
            // sent.
            if(num_read==0)
                Debug.Print("N bytes returned.. is this an empty file?");
            byte endOfFile;
            // Example: with Rxbuflen 1024 and a 2500-byte file, reads return 1024, 1024 and 452,
            // and only the third frame ends with ZCRCE.
            if (num_read < Rxbuflen)
            {   // signal end of file
                endOfFile=ZCRCE;                
                Debug.Print("End of file seen");
            }
            else if( (Rxflags & CANOVIO) != CANOVIO || rxBuffIsSet)
                endOfFile=ZCRCW;
            else if( (Rxflags & CANFDX) == CANFDX)
                endOfFile=ZCRCQ;
            else
                endOfFile=ZCRCG;    
            
            
            // The header is left out only when the last reply was ZACK, the receiver has both
            // CANOVIO and CANFDX, and it gave no buffer length; that is the same case in which
            // frames end with ZCRCQ.
            if (lastHdr != ZACK || (Rxflags & CANOVIO) != CANOVIO || rxBuffIsSet || (Rxflags & CANFDX) != CANFDX)
            {   // Don't waste time on Overkill, please.. this means that we just sent ZCRCQ
                stohdr(bytes_sent);
                zsbhdr(sPort, ZDATA, ref Txhdr);
            }

            ZSDATA(ref txbuff, (ushort)num_read, endOfFile);
            // Advanced by the bytes read, so after the last frame it equals the file length when
            // reading began at the receiver's offset.
            bytes_sent+=(uint)num_read;
            
            if(endOfFile == ZCRCE)
            {
                // File is finished, send EOF
                stohdr(bytes_sent);
                zsbhdr(sPort, ZEOF, ref Txhdr);
            }            

            return 0;
            
        }

        /// <summary>
        /// Sends a hex ZFIN and waits for one header. A ZFIN reply ends the session with "OO" and
        /// returns 0; any other reply returns -1, so doTasks tries again.
        /// </summary>
        private int sendZFIN()
        {
            
            stohdr(0);
            zshhdr(sPort, ZFIN, ref Txhdr);
            
            uint rxpos = 0;
            int num = zgethdr(sPort, ref Rxhdr, 0, ref rxpos);
            switch(num)
            {
                case ZFIN:
                    // The two 'O' characters are ZMODEM's closing "over and out" sent after the
                    // receiver's ZFIN.
                    sPort.Write("O");
                    sPort.Write("O");
                    return 0;
                case ZCAN:
                    Debug.Print("sendZFIN(): got zcan instead of zfin");
                    break;
                case TIMEOUT:
                    Debug.Print("sendZFIN(): got TIMEOUT instead of zfin");
                    break;
                default:
                    break;
                    
            }
            return -1;
        }
        #endregion

        /// <summary>
        /// Closes the stream when the object is collected; if fs was never opened, the resulting
        /// exception is caught and only printed.
        /// </summary>
        ~ZmodemSender()
        {
            try
            {
                fs.Close();
            }
            catch(Exception)
            {
                Debug.Print("Closing object exception in File Close.");
            }
        }
    }
}
