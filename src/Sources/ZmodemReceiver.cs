using System;
using System.IO;
using System.Threading;
using System.IO.Ports;
using Microsoft.SPOT;
using System.Text;

namespace ELRARIO.FileTransfer
{
	public class ZmodemReceiver:Zmodem
	{
		//Constants
		//----------------------------------------------------
		
		//Max # of ZRQINITs before being considered an error
		private const int ZRQ_MAX = 10;
		
		//Size of the receive buffer.
		private const ushort MAX_BLOCK = 8192;

		private const int ZCRC_DIFFERS = 0;
		private const int ZCRC_EQUAL = 1;

		//Local handling of existing files.
		public enum ManageOpts
		{
			NEWORLONGER = 1,
			CRC = 2,
			APPEND = 3,
			CLOBBER = 4,
			NEWER = 5
		}

		private enum STATES
		{
			INIT = 0,
			RECVFILE = 1,
			DONE = 2,
			TIMED_OUT = 3
		}

		internal struct zfileinfo
		{
			public string fname;
			public DateTime modtime;
			public uint mode;
			public uint bytes_total;
			public uint bytes_sent;
			public uint bytes_received;
			public uint bytes_skipped;
			public uint bytes_remaining;
			public uint files_remaining;
			public uint serial_number;
			public bool eof_seen;
			public FileStream fs;
		}

		private static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, 0);

		//Fields
		//========================================================
		private SerialPort sPort;
		private byte Lzmanag;
		private bool rxClob;
		private bool rxBinary;
		private bool rxASCII;
		private bool ThisBinary;
		private bool renameExistingFiles;
		private bool zctlEsc;			// True if another Escape is requested
		
		private bool skipifnotfound;
		
		private STATES state;

		private FileMode openmode;

		private byte zconv;
		private byte zmanag;
		private byte ztrans;

		private byte[] rxbuff;
		
		// Public operational settings.

		public bool CrcEnable;
	
		
		public bool DisableTimeouts;
		
		public bool ResumeEnable;

		zfileinfo zi;
		
		//Properties
		//==========================================================
		
		public bool RxClob
		{
			get
			{
				return rxClob;
			}
			set
			{
				// Clobbering turns resume on, while RenameExistingFiles turns it off. Whichever is
				// set last wins.
				if(value == true) 
					ResumeEnable = true;
				
				rxClob = value;
			}
		}
		
		public bool RxASCII
		{
			get
			{
				return rxASCII;
			}
			set
			{
				rxBinary = !value;
				rxASCII=value;
			}
		}
		
		public bool RxBinary
		{
			get
			{
				return rxBinary;
			}
			set
			{
				rxASCII=!value;
				rxBinary=value;
			}
		}
		
		public bool ZctlEsc
		{
			get
			{
				return zctlEsc;
			}
			set
			{
				zctlEsc=value;
				// Changing escaping reinitialises Zmodem's shared control-character handling.
				Zmodem.Init(zctlEsc);
			}
		}

		/** \brief Flag for renaming existing local files. Setting it disables resume.
		 */
		public bool RenameExistingFiles
		{
			get
			{
				return renameExistingFiles;
			}
			set
			{
				renameExistingFiles = value;
				if(value == true)
					ResumeEnable = false;
			}
		}
		
		public int Timeout
		{
			get { return zrTimeout;}
			// Setting 0 sets DisableTimeouts, and a later nonzero value does not clear it.
			set {if(value == 0) DisableTimeouts = true;zrTimeout = value;}
		}
		
		public ManageOpts LocalManagement
		{
			get
			{
				return (ManageOpts)Lzmanag;
			}
			set
			{
				Lzmanag = (byte)value;
			}
		}


		//Fields.
		//{
		
		private ushort MAX_TXFRAME = 1024;

		private int zrTimeout = 2;
		
		private byte tryzhdrtype = ZRINIT;
		
		//Prefix to rename new files.
		public string filePrefix = "";
		
		//global variables.
		private int zrqinits_received = 0;	//#zinit cmds received
		private int init_loops = 0;			//#loop counter for init loop

		private uint rxpos = 0;
		
		private ushort nbytes = 0;			//# of bytes read by zrdata call.
		
		private bool pollOnNext = true;
		private int errors = 0;
		private ushort Readnum = MAX_BLOCK;
		
		private int buffersize = (MAX_BLOCK*4);

		
		
		//}
		
		//Construtor.
		//{
		
		public ZmodemReceiver(SerialPort sp, bool tryResume)
		{
			//Set the defaults.
			Lzmanag = 0;
			CrcEnable = false;
			DisableTimeouts = false;
			
			// The setters are coupled, so after these two lines rxBinary is true and rxASCII is
			// false.
			RxBinary = false;
			RxASCII = false;
			
			ThisBinary = false;
			skipifnotfound=false;
			
			rxbuff = new byte[MAX_BLOCK];
			
			ZctlEsc = false;
			sPort = sp;
			state = STATES.INIT;

			ResumeEnable = true;
		}
		
		//}
		
		//Tasks()
		//{
		public bool doTasks()
		{
			// Timeout is scaled by 10 for Zmodem.Rxtimeout, so the default 2 gives 20; 0 disables
			// it.
			Zmodem.Rxtimeout = DisableTimeouts ? 0 : zrTimeout * 10;
			switch (state)
			{
				case STATES.INIT:
					//When the current file transfer completes, the loop counters are reset
					//And we request quick ZINIT headers (@ALL)
					if (init_loops-zrqinits_received < ZRQ_MAX && zrqinits_received < ZRQ_MAX)
					{
						//Sending Zinit routine
						if(pollOnNext == true)
						{
							//construct a ZRINIT header.
							Zmodem.stohdr(MAX_TXFRAME);
							Zmodem.Txhdr[ZF0] |= CANFDX|CANOVIO|CANFC32;
							if(zctlEsc==true) Zmodem.Txhdr[ZF0] |= ESCCTL;

							Zmodem.zshhdr(sPort, tryzhdrtype, ref Zmodem.Txhdr);
							init_loops++;
							//if the tryzhdrtype was ZSKIP, we fall back to ZRINIT.
							if(tryzhdrtype == ZSKIP) tryzhdrtype=ZRINIT;
							
							pollOnNext = false;
						}
						
						//Recieving responses on zinit
						//read can be a result of following errors OR GOT= hdrtypes.
						int read = Zmodem.zgethdr(sPort, ref Zmodem.Rxhdr, 0, ref rxpos);

						
					
						switch (read)
						{
							case ZRQINIT:
								zrqinits_received++;
								pollOnNext = true;
								return true;
							case ZEOF:
								Debug.Print("GOT ZEOF");
								pollOnNext = true;
								break;
							case TIMEOUT:
								pollOnNext = true;
								break;
							case ZFILE:
								zconv = Zmodem.Rxhdr[ZF0];
								// The ZMSKNOLOC bit is stripped so zmanag compares against plain
								// management values. skipifnotfound later forces FileMode.Open, so
								// a missing local file fails to open.
								if((Zmodem.Rxhdr[ZF1] & ZMSKNOLOC) >0)
								{
									Zmodem.Rxhdr[ZF1] = (byte)(Zmodem.Rxhdr[ZF1] & ~ZMSKNOLOC);
									skipifnotfound = true;
								}

								zmanag = Zmodem.Rxhdr[ZF1];
								ztrans = Zmodem.Rxhdr[ZF2];
								tryzhdrtype = ZRINIT;
								
								// Clearing matters because procheader finds the name and stats by
								// searching for null bytes. A shorter header must not pick up
								// bytes left from the previous file.
								Array.Clear(rxbuff, 0, rxbuff.Length);
								nbytes =0;
								//zrdata will return ZCRCW if matching, else an error code.
								read = Zmodem.zrdata(sPort, ref rxbuff, ref nbytes);

								// The file header subpacket must end in ZCRCW. rxbuff and nbytes
								// are kept for procheader when RECVFILE runs.
								if(read == GOT_ZCRCW)
								{
									state = STATES.RECVFILE;
									return true;
								}
								
								//CRC mismatch
								Zmodem.zshhdr(sPort, ZNAK, ref Zmodem.Txhdr);
								return true;
							case ZSINIT:
								zctlEsc |= (TESCCTL & Zmodem.Rxhdr[ZF0]) != 0;
								nbytes = 0;
								// The ZSINIT data becomes Attn, which zmputs sends to interrupt
								// the sender during resync.
								if(Zmodem.zrdata(sPort, ref Zmodem.Attn, ref nbytes) == GOT_ZCRCW)
								{
									Zmodem.stohdr(1);
									Zmodem.zshhdr(sPort, ZACK, ref Zmodem.Txhdr);
									return true;
								}

								Zmodem.zshhdr(sPort, ZNAK, ref Zmodem.Txhdr);
								return true;
							case ZFREECNT:
								Zmodem.stohdr(getfree());
								Zmodem.zshhdr(sPort, ZACK, ref Zmodem.Txhdr);
								return true;
							case ZCOMMAND:
								Zmodem.zshhdr(sPort, ZACK, ref Zmodem.Txhdr);

								state = STATES.DONE;
								
								return true;
							case ZCOMPL:
								return true;
							case ZFIN:
								ackbibi();


								state = STATES.DONE;
								return true;

							case ZRINIT:
								return false;
							case ZCAN:
								return false;
							default:
								return true;
						}
						
					}
					else state = STATES.TIMED_OUT;
					
					break;
					
				case STATES.RECVFILE:
					if (rzfiles(ref zi)==ERROR)
						return false;
					break;
					
				case STATES.TIMED_OUT:
					return false;
			   case STATES.DONE:
				   Debug.Print("Transfer Session Complete");
					return false;							
			}
			
			return true;
		}
		
		
		//}
		
		//Routines.
		//{
		
		private int rzfiles(ref zfileinfo zm)
		{
			//when a file completes or is skipped, go back to the init state for the next file.
			int r;
			while (true)
			{
				// Each call handles one file, because every result returns from the loop.
				r = rzfile(ref zm);
				
				switch (r)
				{
					case ZEOF:
						state = STATES.INIT;
						init_loops = zrqinits_received = 0;
						//We fall through to again, hopes for a long transfer session.
						pollOnNext=true;
						return r;
					case ZSKIP:
						state = STATES.INIT;
						pollOnNext=true;
						return r;
						
					default:
						return r;
				}
			}
		}


		
		private int rzfile(ref zfileinfo zm)
		{
			int read;
			zm.eof_seen = false;

			int cnt = ZRQ_MAX;

			if(procheader(ref rxbuff, nbytes, ref zm) == ERROR)
			{
				//Cancel transfer.
				tryzhdrtype = ZSKIP;
				return ZSKIP;
			}
			
			if(processZFileInfo(ref zm) == ERROR)
			{
				//Cancel transfer.
				tryzhdrtype = ZSKIP;
				return ZSKIP;
			}

			sendzrpos:
			//Tell the sender the position to (re)start from.
			Zmodem.stohdr(zm.bytes_received);
			
			Zmodem.zshhdr(sPort, ZRPOS, ref Zmodem.Txhdr);
			
			nxthdr:
			read = Zmodem.zgethdr(sPort, ref Zmodem.Rxhdr, 0, ref rxpos);
			
			switch (read)
			{
				case ZNAK:
				case TIMEOUT:				// when timeouts occur we don't expect to get a data header.
					if (--cnt<0) 
					{
						Debug.Print("rzfile(): error: ZNAK or TIMEOUT");
						return ERROR;  /* forget it */
					}
					goto sendzrpos;
				
				case ERROR:
					if (--cnt<0)
					{
						return ERROR;
					}
					zmputs(ref Zmodem.Attn);
					goto sendzrpos;
			
				case ZFILE:
					nbytes = 0;
					if(Zmodem.zrdata(sPort, ref rxbuff, ref nbytes) == ERROR) Debug.Print("rzfile(): error on zrdata from ZFILE header.");
					goto sendzrpos;
					
				case ZSKIP: 
					if (!closeit(ref zm)) return ERROR;
					 
					Debug.Print("rzfile(): sender skipped file\r\n");
					return read;

				case ZEOF:
					// A ZEOF whose offset differs from what was received is stale. It is ignored
					// and the next header is read.
					if (Zmodem.rclhdr(ref Zmodem.Rxhdr)!=zm.bytes_received) 
					{
						errors =0;
						goto nxthdr;
					}
					if (!closeit(ref zm)) 
					{
						return ERROR;
					}

					return read;

				case ZDATA:
					// Data that does not start at our offset is out of step. The sender is
					// interrupted with Attn and told our position again.
					if (Zmodem.rclhdr(ref Zmodem.Rxhdr)!=zm.bytes_received)
					{
						if (--cnt < 0) 
						{
							Debug.Print("rzfile(): out of sync\r\n");
							return ERROR;
						}
						zmputs(ref Zmodem.Attn);
						goto sendzrpos;
					}
					break;

				default:
					Debug.Print("rzfile(): zgethdr error");
					return ERROR;
			}
				
			while(true)
			{
				Debug.Print("BYTES SO FAR: " + zm.bytes_received + " of " + zm.bytes_total);
				
				nbytes=0;
				switch (read = Zmodem.zrdata(sPort, ref rxbuff, ref nbytes))
				{
					case GOT_ZCRCE: /* CRC next, frame ends, header packet follows */
						cnt=20;
						// The write happens before the count advances, so a failed write never
						// moves the position reported to the sender.
						if (putsec(ref zm, ref rxbuff, nbytes) != 0) return ERROR;
						// The count advances by wire bytes, not bytes written. In ASCII mode CRs
						// and everything after Ctrl-Z are dropped, yet offsets must still match
						// the sender's ZDATA and ZEOF positions.
						zm.bytes_received+=nbytes;
						Zmodem.stohdr(zm.bytes_received);
						Zmodem.zshhdr(sPort, ZACK, ref Zmodem.Txhdr);
						goto nxthdr;

					case ZCAN:
						Debug.Print("rzfile(): zrdata returned ZCAN\r\n");
						return ERROR;

					case ERROR: 
						if (--cnt < 0) 
						{
							Debug.Print("rzfile(): zrdata returned ERROR\r\n");
							return ERROR;
						}

						Debug.Print("rzfile(): dumping buffer and sending new ZRPOS.");
						Zmodem.purgeline(sPort);
						zmputs(ref Zmodem.Attn);		// try resyncing

						goto sendzrpos;

					case TIMEOUT: 
						if (--cnt < 0) 
						{
							Debug.Print("rzfile(): zrdata returned TIMEOUT\r\n");
							return ERROR;
						}
						goto sendzrpos;

					// CRC next, last frame in file, header pkt follows, and our end is ACK.
					case GOT_ZCRCW:
						cnt=20;
						if (putsec(ref zm, ref rxbuff, nbytes) != 0) return ERROR;
						zm.bytes_received+=nbytes;
						Zmodem.stohdr(zm.bytes_received);
						Zmodem.zshhdr(sPort, ZACK, ref Zmodem.Txhdr);
						goto nxthdr;
						
					case GOT_ZCRCQ:
						cnt=20;
						if (putsec(ref zm, ref rxbuff, nbytes) != 0) return ERROR;
						zm.bytes_received+=nbytes;
						Zmodem.stohdr(zm.bytes_received);
						Zmodem.zshhdr(sPort, ZACK, ref Zmodem.Txhdr);
						// ZCRCQ is acknowledged, but data continues without a new header.
						break;

					case GOT_ZCRCG:
						cnt=20;
						if (putsec(ref zm, ref rxbuff, nbytes) != 0) return ERROR;
						zm.bytes_received+=nbytes;
						// ZCRCG frames are not acknowledged; the sender keeps streaming and the
						// loop reads the next subpacket.
						break;

					default:
						Debug.Print("rzfile(): unhandled Reply");
						goto sendzrpos;
				}
			}
		}
		
		private int putsec(ref zfileinfo zm, ref byte[] buff, ushort nbytes)
		{
			if (nbytes == 0) return 0;

			int n;
			
			if (zm.fs == null) 
			{
				Debug.Print("putsec(): File not open.\r\n");
				return ERROR;
			}
		
			if(ThisBinary == true)
			{
				try
				{
					zm.fs.Write(buff, 0, nbytes);
				}
				catch (Exception putsec_err)
				{
					Debug.Print("Putsec(): writing binary data: "+putsec_err.ToString());
					return ERROR;
				}
			}
			else
			{
				// Once Ctrl-Z has been seen, all later data for this file is discarded.
				if(zm.eof_seen == true) return 0;
			
				for (n=0; n < nbytes; n++)
				{
					if (buff[n] == '\r')
					{
						continue;
					}
					if (buff[n] == 26) 
					{
						zm.eof_seen = true;
						return 0;
					}
					try
					{
						zm.fs.WriteByte(buff[n]);
					}
					catch (Exception putsec_err)
					{
						Debug.Print("Putsec(): writing ascii byte. "+putsec_err.ToString());
						return ERROR;
					}
				}
			}

			return 0;
		}
		
	
		
		/// <summary>
		/// Bytes 0xdd are not sent, and 0xde pauses one second. All other bytes are written one at
		/// a time.
		/// </summary>
		private void zmputs(ref byte[] s)
		{
			for (int i=0; i<s.Length  ; i++)
			{
				if (s[i]!=0xdd && s[i]!=0xde)
				{
						sPort.Write(s, i, 1);
				}
				else if (s[i]==0xde)
				{
					Thread.Sleep(1000);
				}
				else if (s[i]==0xdd)
				{
				}
			}
		}
		
		/// <summary>
		/// A null stream throws here and is reported as false.
		/// </summary>
		private bool closeit(ref zfileinfo zm)
		{
			try
			{
				zm.fs.Close();
				zm.fs = null;
			}
			catch
			{
				return false;
			}
			Debug.Print("Closing File:"+zm.fname);
			return true;
		}
		
		/* Send ZFIN and wait for the sender's OO  */
		private void ackbibi()
		{
			Readnum=1;
			
			Zmodem.stohdr(0);
			
			// Up to three ZFIN attempts are made. The first 'O' ends the wait after one more byte
			// is read and dropped.
			for (int n=0; n<3 ; n++) 
			{
				Zmodem.zshhdr(sPort, ZFIN, ref Zmodem.Txhdr);
				switch (Zmodem.readline(sPort, 100)) 
				{
					case 'O':
						Zmodem.readline(sPort, 1);	/* Discard 2nd 'O' */
						return;
					case RCDO:
						return;
					default:
						break;
				}
			}
		}

		private int procheader(ref byte[] buff, uint nbytes, ref zfileinfo zm)
		{
			//string from buffer will have a trailing 0 byte.
			//fname is first
			int c = Array.IndexOf(buff, Zmodem.NullByte);
			
			// A name must be present: a null at index 0, or no null at all, is rejected.
			if(c <= 0) return ERROR;

			StringBuilder sb = new StringBuilder();
			
			zm.fname = sb.Clear().Append(filePrefix).Append(Encoding.UTF8.GetChars(buff, 0, c)).ToString();
			
			//The sender's name must not lead out of the prefix's folder.
			string rxdir = Path.GetFullPath(filePrefix + "_");
			// The full path of the received name must begin with the prefix's full path. The "_"
			// is appended before resolving and removed afterwards, so a prefix ending in a
			// separator keeps it. With an empty prefix the result is the current directory plus a
			// separator.
			if (!Path.GetFullPath(zm.fname).StartsWith(rxdir.Remove(rxdir.Length - 1), StringComparison.Ordinal)) return ERROR;
			
			Debug.Print("Receiving File: " + zm.fname + "\r\n");
			
			int d = Array.IndexOf(buff, Zmodem.NullByte, c+1);

			StringBuilder diagsb = new StringBuilder();
			diagsb.Append(Encoding.UTF8.GetChars(buff, c+1, d-c-1));
			
			Debug.Print("GOT FLAGS: [" + diagsb.ToString() + "]\r\n");
			
			// d ends the stats string after the name. Each field below is optional, and parsing
			// stops cleanly at the first one that is absent.
			if( d <= 0) return 0; //Filename with no filestats is OK we will send anyway.

			int tokstart = c+1; int toklen = bytesToNextSpace(buff, tokstart);
			try
			{
				zm.bytes_total = uint.Parse(sb.Clear().Append(Encoding.UTF8.GetChars(buff, tokstart, toklen)).ToString());

				sb.Clear();
				
				tokstart +=(toklen+1);
				
				//mod time
				if(!(tokstart < d)) return 0;
				toklen = bytesToNextSpace(buff, tokstart);
				int modsec = convertOctalStringToDec(ref buff, tokstart, toklen);
				zm.modtime = UnixEpoch.AddSeconds(modsec);
				tokstart +=(toklen+1);
				
				
				//mode
				if (!(tokstart < d)) return 0;

				toklen = bytesToNextSpace(buff, tokstart);
				zm.mode = (uint)convertOctalStringToDec(ref buff, tokstart, toklen);
				tokstart += (toklen+1);

				//serial number
				if (!(tokstart < d)) return 0;

				toklen = bytesToNextSpace(buff, tokstart);
				zm.serial_number = uint.Parse(sb.Clear().Append(Encoding.UTF8.GetChars(buff, tokstart, toklen)).ToString());
				tokstart += (toklen + 1);

				//files remaining in batch
				if (!(tokstart < d)) return 0;


				toklen = bytesToNextSpace(buff, tokstart);
				zm.files_remaining = uint.Parse(sb.Clear().Append(Encoding.UTF8.GetChars(buff, tokstart, toklen)).ToString());
				tokstart += (toklen + 1);

				//bytes remaining in batch
				if (!(tokstart < d)) return 0;

				toklen = bytesToNextSpace(buff, tokstart);
				zm.bytes_remaining = UInt32.Parse(sb.Clear().Append(Encoding.UTF8.GetChars(buff, tokstart, toklen)).ToString());
			}
			catch
			{
				return ERROR;
			}
			
			return 0;
		}

		private int convertOctalStringToDec(ref byte[] buff, int offset, int len)
		{

			// Convert digit characters to integer value
			int retval = 0;
			int pow = 0;

			StringBuilder sb = new StringBuilder();
			
			for (int a = len - 1; a >= 0; a--)
				retval = retval + ((int)Math.Pow(8, pow++) * int.Parse(sb.Clear().Append(Encoding.UTF8.GetChars(buff, (a+offset), 1)).ToString()));
			
			return retval;
		}
		
		private int processZFileInfo(ref zfileinfo zm)
		{
			openmode = FileMode.OpenOrCreate;
			zm.bytes_skipped = 0;

			//Defaults.
			ThisBinary = !rxASCII || rxBinary;

			if(Lzmanag > 0) zmanag = Lzmanag;
			// Order matters: ZCNL can turn binary off unless RxBinary is set, and ZCBIN turns it
			// back on.
			if(rxBinary == false && zconv == ZCNL) ThisBinary =false;
			if(zconv == ZCBIN) ThisBinary = true;

			// Binary ZCBIN transfers become resume attempts whenever ResumeEnable is set.
			if (ThisBinary == true && zconv == ZCBIN && ResumeEnable ) zconv = ZCRESUM;
			if (zmanag == ZMAPND && zconv != ZCRESUM) openmode = FileMode.Append;
			else if (zconv != ZCRESUM) openmode = FileMode.Create;
			// Set last, so it overrides append, create and resume.
			if(skipifnotfound == true ) openmode = FileMode.Open;

			// This is checked after the resume decision, so a Unix-mode file becomes binary
			// without becoming a resume.
			if((zm.mode & UNIXFILE ) != 0)
				ThisBinary = true;
			
			//If the file exists, determine how to handle it.  That is, overwrite/newer/crc-whatever conditional checks.
			if(zconv != ZCRESUM && rxClob == false 
				&& (zmanag & ZMMASK) != ZMCLOB 
				&& (zmanag & ZMMASK) != ZMAPND
				&& File.Exists(zm.fname))
			{
				

				if(zmanag == ZMNEW || zmanag == ZMNEWL)
				{

					// If the header sent no time, modtime is DateTime.MinValue or the previous
					// file's value.
					bool isnewer = new FileInfo(zm.fname).LastWriteTimeUtc > zm.modtime;
						
					if (zmanag == ZMNEW)
					{
						if(isnewer == true)
						{
							Debug.Print("Skipping: " + zm.fname + ", newer file exists.");
							return ERROR;
						}
					}
					else //ZMNEWL
					{
						long fsize = new FileInfo(zm.fname).Length;
							
						// ZMNEWL skips only when the local file is both newer and longer.
						if(isnewer == true &&  fsize > zm.bytes_total )
						{
							Debug.Print("Skipping: " + zm.fname + ", newer and longer file exists.");
							return ERROR;
						}
					}
				}

				else if(zmanag == ZMCRC)
				{
					int crcret = do_crc_check(ref zm, 0);

					if(crcret == ERROR) return ERROR;
					// A nonzero result is ZCRC_EQUAL: the local copy already matches, so the file
					// is skipped.
					if(crcret != 0)
					{
						Debug.Print("Skipping, CRC match on local and remote files.");
						return ERROR;
					}
					else
					{
						openmode = FileMode.Create;
						Debug.Print("CRC Mismatch, redownloading entire file.");
					}

				}
				else
				{
					if ((zmanag & ZMMASK) != ZMCHNG && renameExistingFiles == false)
					{
						Debug.Print("Skipping: " + zm.fname + ", file exists");
						return ERROR;
					}
					else
					{
							// store the new file under a numbered name.
							int n = 1;
							// The suffixes 1 to 999 are tried. If all of them exist, fname is
							// unchanged and the check below skips the file.
							do 
							{
								if (!File.Exists(zm.fname + n))
								{
									zm.fname = zm.fname + n;
									break;
								}
								n++;
							}
							while (n < 1000);

							if(File.Exists(zm.fname))
							{
								Debug.Print("Skipping: " + zm.fname + ", file could not be renamed.");
								return ERROR;
							}
					}
				}
			}

			try
			{
				string dirstring = Path.GetDirectoryName(zm.fname);

				// A failure here is only logged; the open then fails and the ERROR below is
				// returned.
				if(dirstring.Length > 0 && Directory.Exists(dirstring) == false)
					Directory.CreateDirectory(dirstring);
			}
			catch
			{
				Debug.Print("processZfileInfo(): Cannot Create Directory for file, " + zm.fname + " \r \n");
			}

			//Open the file. Other than C/C++ it will just fail if we have no file stream instance for it.
			try
			{
				// The file is opened only if no stream exists. do_crc_check closes any handle it
				// opened itself.
				if (zm.fs == null)
					zm.fs = File.Open(zm.fname, openmode, (openmode == FileMode.Append) ? FileAccess.Write : FileAccess.ReadWrite);
			}
			catch
			{
				Debug.Print("processZFileInfo(): File open failed.\r\n");
			}

			
			//Resume handling.  For current position.
			if(ThisBinary == true && zconv == ZCRESUM)
			{
				if(zm.fs != null)
				{
					bool canresume = true;

					if(zmanag == ZMCRC)
					{
						//do the CRC check,

						int crcret = do_crc_check(ref zm, zm.fs.Length);
						
						if(crcret == ERROR)
						{
							zm.fs.Close();
							return ZFERR;
						}
						
						// ZCRC_DIFFERS means the local prefix does not match the sender's, so the
						// file is truncated and sent from 0.
						if(crcret == 0)
						{
							canresume = false;
						}
					}
						
					// A local file longer than the remote one cannot be a prefix of it, so it is
					// restarted.
					if(zm.fs.Length > zm.bytes_total)
						canresume=false;

					// Only whole 1 KB blocks already on disk are kept. For example, a local length
					// of 2500 gives 2048, so the sender restarts from offset 2048.
					zm.bytes_skipped = (uint)(zm.fs.Length & ~1023L);
					//Round down to the whole 1 KB blocks that we already have locally.
						
					
					if (canresume == true)
					{
						try
						{
							zm.fs.Seek(zm.bytes_skipped, SeekOrigin.Begin);
						}
						catch
						{
							zm.fs.Close();
							return ZFERR;
						}
					}
					else
					{
						zm.bytes_skipped =0;
						zm.fs.SetLength(0);
					}

					// This is the offset sent in the first ZRPOS, so the sender resumes exactly
					// where the kept data ends.
					zm.bytes_received = zm.bytes_skipped;

					return 0;
				}

				//Negotiated to  Resume, however, the file is not found/can't be opened, so 
				//do the whole darned thing over again. 
				zm.bytes_skipped = 0;
			}
		

			if(zm.fs == null)
			{
				Debug.Print("processZfileInfo(): Cannot open file, " + zm.fname + " \r \n");
				return ERROR;
			}

			
			zm.bytes_received = zm.bytes_skipped;

			return 0;
		}
	
		/*! \brief To perform an out of process CRC check on zm.fname.
		 * 
		 *
		 *  \param zm zfileinfo structure with fname (local filename).
		 *  \param check_bytes How many bytes/positions to check in the CRC. 0 means the whole local file,
		 *  which must then have the length bytes_total from zfileinfo (zm), i.e. what was received from the remote sender.
		 *  \return 1 on match (ZCRC_EQUAL), 0 on non-match (ZCRC_DIFFERS), or -1 on ERROR.
		 */
		private int do_crc_check(ref zfileinfo zm, long check_bytes)
		{
			uint remote_dw, local_dw;
			long check_pos;
			int c;

			int cnt = 0;

			int n = 0;


			//The position is sent in a 32 bit header.
			if(check_bytes > 0xffffffff)
			{
				Debug.Print("do_crc_check(): filesize too big");
				return ERROR;
			}

			//Get the local filesize so we don't read past its end.
			long filesize = new FileInfo(zm.fname).Length;
			// A whole-file check only compares files of equal length. A size mismatch counts as
			// "differs" without asking the sender.
			if(check_bytes == 0 && filesize != zm.bytes_total)
				return 0;
			


			bool closefile;
			//open the file to CRC in pieces.
			try
			{
				if (zm.fs == null)
				{
					zm.fs = File.Open(zm.fname, System.IO.FileMode.Open, System.IO.FileAccess.ReadWrite);
					closefile =true;
				}
				else
					closefile = false;
			}
			catch
			{
				return ERROR;
			}

			
			//operate CRC32 over the entire local file, or specified byte count.
			local_dw = 0xFFFFFFFF;

			
			//count down from the end of the file or skip_bytes.
			check_pos =check_bytes;

			if(check_pos == 0)
				check_pos = filesize;

			while(check_pos-- > 0)
			{
				c = zm.fs.ReadByte();
				if(c == -1)
					break;

				local_dw = CRC.UPDC32((byte)c, local_dw);

			}
	
			//invert all the bits.
			local_dw = ~local_dw;
			
			//reset the file position to the beginning.
			zm.fs.Seek(0, SeekOrigin.Begin);
			
			//close the file if we opened it locally.
			if(closefile == true)
			{
				zm.fs.Close();
				zm.fs = null;
			}


			//ask the sender for its CRC.
			while (cnt < 3)
			{
				Zmodem.stohdr((uint)check_bytes);
				Zmodem.zshhdr(sPort, ZCRC, ref Zmodem.Txhdr);

				while (n < 3)
				{
					n++;
					uint dw = 0;
					// The sender's CRC arrives in the header's position field, read through dw.
					c = Zmodem.zgethdr(sPort, ref Zmodem.Rxhdr, 0, ref dw);
					remote_dw =dw;
					switch (c)
					{
						case ZRINIT:
						case ZFIN:
							return ERROR;

						case ZCAN:
							Debug.Print("do_crc_check(): got ZCAN\r\n");
							return ERROR;
						
						case ZCRC:
							if (remote_dw == local_dw)
								return ZCRC_EQUAL;			// CRCs MATCH.
							else
								return ZCRC_DIFFERS;			//CRC don't match.
						default:
							continue;

					}
				}

				n = 0;
				cnt++;
			}

			//failure means return FAIL.
			return ERROR; 
		}

		//Utilities
		//{
		
		static int bytesToNextSpace(byte[] buff, int tokstart)
		{
			//returns offset to the next space, or else to the next null byte
			int toklen = Array.IndexOf(buff, Zmodem.SpaceByte, tokstart) - tokstart;

			// With no space left, the token runs to the next null byte.
			if(toklen < 0) 
			{
				toklen = Array.IndexOf(buff, Zmodem.NullByte, tokstart) - tokstart;
			}

			return toklen;
		}
		
		/// <summary>
		/// The ZFREECNT reply always reports 0xffff.
		/// </summary>
		private ushort getfree()
		{
			/* Free disk space is not queried, report the maximum. */
			return 0xffff;
		}
		
		private int wcreceive()
		{
			return 0;
		}
		
		//}
		
	}
}
