/*
 * Provides three independent groups of helpers that share only a namespace. The first is a
 * streaming message digest: bytes are packed into a 16-word block buffer, each full block is
 * folded into five chaining words, and a finishing call pads the input, appends the bit length and
 * serializes the chaining words. The second is a plain cloud-file record plus two event-argument
 * types that carry a file or a file list alongside the standard error, cancellation and user-state
 * fields. The third is a recursive-descent JSON reader that walks a string with a single advancing
 * offset. It builds a tree of typed values that can be queried, edited in place and written back
 * out as text.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.ComponentModel;

namespace Galvira.Util
{

// <summary>
// Implements the RIPEMD-160 algorithm.
// </summary>
public class Hash
{

	// <summary>
	// Construct the hash object.
	// </summary>
	public Hash()
	{
		// These five words are the chaining state every block starts from. _ProcessBuf replaces
		// them after each 64-byte block, and HashFinal serializes them into the 20-byte result.
		m_nMD0 = 0x67452301;
		m_nMD1 = 0xefcdab89;
		m_nMD2 = 0x98badcfe;
		m_nMD3 = 0x10325476;
		m_nMD4 = 0xc3d2e1f0;
	}

	// <summary>
	// Add bytes to the hash.
	// </summary>
	public void HashCore( byte[] vbData, int nOffset, int nLength )
	{
		// Feeds one byte at a time, so a block can be completed in the middle of a call. If
		// nOffset plus nLength runs past the array, the bytes before that point are already hashed
		// when the IndexOutOfRangeException is raised.
		for ( ; nLength > 0; nLength-- )
			HashByte( vbData[nOffset++] );
	}

	// <summary>
	// Add bytes to the hash.
	// </summary>
	public void HashCore( byte[] vbData )
	{
		// Hashes the whole array. A null array fails here on the Length access before any byte is
		// consumed.
		HashCore( vbData, 0, vbData.Length );
	}

	// <summary>
	// Process one byte from the input stream.
	// </summary>
	public void HashByte( byte b )
	{
		// Packs bytes little-endian into 32-bit words. With m_nBufGauge at 5, the byte goes to
		// word 1, shifted left by 8, which is bits 8 to 15. The OR only works because _ClearBuf
		// has zeroed the word beforehand.
		m_vnBuf[ m_nBufGauge / 4 ] |= (uint)b << 8 * ( m_nBufGauge % 4 );

		// The gauge counts bytes now in the buffer. Reaching 64 means the block is full, so it is
		// compressed and the buffer is emptied before the next byte arrives.
		if ( ++m_nBufGauge == 64 )
		{
			_ProcessBuf();
			// Clearing must follow processing. Otherwise the next block's bytes would be ORed into
			// stale bits.
			_ClearBuf();
		}

		// Counts only the bytes fed in, not the block boundaries. HashFinal turns this count into
		// the length field.
		m_nTotalBytes++;
	}

	// <summary>
	// Finish the hashing and return a 20 byte hash.
	// </summary>
	public byte[] HashFinal()
	{
		// Captures the message length in bits before the padding byte below increments the
		// counter. Shifting left by 3 multiplies by 8, so 3 bytes give 24 bits.
		long lBits = (long)m_nTotalBytes << 3;

		// Appends the single 0x80 marker byte through the normal path. If this byte fills the
		// block, HashByte processes it and the gauge restarts at 0.
		HashByte( 0x80 );

		// Words 14 and 15 (bytes 56 to 63) must stay free for the length. After 55 data bytes the
		// marker leaves the gauge at 56 and the length fits in the same block. After 56 data bytes
		// the gauge is 57, so this block is compressed and the length goes into a fresh zeroed
		// block.
		if ( m_nBufGauge > 56 )
		{
			_ProcessBuf();
			_ClearBuf();
		}

		// Stores the 64-bit bit count low word first. For 24 bits, word 14 becomes 24 and word 15
		// becomes 0. The padding between the marker and word 14 is already zero from the earlier
		// clear.
		m_vnBuf[ 14 ] = (uint)lBits;
		m_vnBuf[ 15 ] = (uint)( lBits >> 32 );

		// Compresses the final block. The chaining words and counters are not reset afterwards, so
		// hashing another message needs a new instance.
		_ProcessBuf();

		// Emits each chaining word lowest byte first, in order from m_nMD0 to m_nMD4. Five words
		// of four bytes give DIGESTSIZE bytes.
		return new byte[ DIGESTSIZE ] 
		{
			(byte)( m_nMD0 & 0xFF ), (byte)( ( m_nMD0 >> 8 ) & 0xFF ), (byte)( ( m_nMD0 >> 16 ) & 0xFF ), (byte)( ( m_nMD0 >> 24 ) & 0xFF ),
			(byte)( m_nMD1 & 0xFF ), (byte)( ( m_nMD1 >> 8 ) & 0xFF ), (byte)( ( m_nMD1 >> 16 ) & 0xFF ), (byte)( ( m_nMD1 >> 24 ) & 0xFF ),
			(byte)( m_nMD2 & 0xFF ), (byte)( ( m_nMD2 >> 8 ) & 0xFF ), (byte)( ( m_nMD2 >> 16 ) & 0xFF ), (byte)( ( m_nMD2 >> 24 ) & 0xFF ),
			(byte)( m_nMD3 & 0xFF ), (byte)( ( m_nMD3 >> 8 ) & 0xFF ), (byte)( ( m_nMD3 >> 16 ) & 0xFF ), (byte)( ( m_nMD3 >> 24 ) & 0xFF ),
			(byte)( m_nMD4 & 0xFF ), (byte)( ( m_nMD4 >> 8 ) & 0xFF ), (byte)( ( m_nMD4 >> 16 ) & 0xFF ), (byte)( ( m_nMD4 >> 24 ) & 0xFF )
			 };
	}

	// <summary>
	// Clear the buffer and reset the process gauge.
	// </summary>
	void _ClearBuf()
	{
		// Zeroes all 16 words because HashByte builds words with OR and HashFinal relies on the
		// padding area being zero.
		Array.Clear( m_vnBuf, 0, m_vnBuf.Length );
		m_nBufGauge = 0;
	}

	// <summary>
	// Process accumulated bytes in the buffer.
	// </summary>
	void _ProcessBuf()
	{
		// Two lines of 80 steps each start from copies of the same chaining words. lResult to
		// lResult4 form the left line and lResult5 to lResult9 the right line. Neither line reads
		// the other until the final combination.
		uint lResult = m_nMD0;
		uint lResult1 = m_nMD1;
		uint lResult2 = m_nMD2;
		uint lResult3 = m_nMD3;
		uint lResult4 = m_nMD4;
		uint lResult5 = m_nMD0;
		uint lResult6 = m_nMD1;
		uint lResult7 = m_nMD2;
		uint lResult8 = m_nMD3;
		uint lResult9 = m_nMD4;

		// Each step updates its first argument and rotates its third argument left by 10. The five
		// variables shift by one position per call: the value a step produced becomes the next
		// step's b argument. The message-word index and the shift amount in each call are fixed
		// per step, so changing any single one changes every digest.
		FF( ref lResult, lResult1, ref lResult2, lResult3, lResult4, m_vnBuf[ 0 ], 11 );
		FF( ref lResult4, lResult, ref lResult1, lResult2, lResult3, m_vnBuf[ 1 ], 14 );
		FF( ref lResult3, lResult4, ref lResult, lResult1, lResult2, m_vnBuf[ 2 ], 15 );
		FF( ref lResult2, lResult3, ref lResult4, lResult, lResult1, m_vnBuf[ 3 ], 12 );
		FF( ref lResult1, lResult2, ref lResult3, lResult4, lResult, m_vnBuf[ 4 ], 5 );
		FF( ref lResult, lResult1, ref lResult2, lResult3, lResult4, m_vnBuf[ 5 ], 8 );
		FF( ref lResult4, lResult, ref lResult1, lResult2, lResult3, m_vnBuf[ 6 ], 7 );
		FF( ref lResult3, lResult4, ref lResult, lResult1, lResult2, m_vnBuf[ 7 ], 9 );
		FF( ref lResult2, lResult3, ref lResult4, lResult, lResult1, m_vnBuf[ 8 ], 11 );
		FF( ref lResult1, lResult2, ref lResult3, lResult4, lResult, m_vnBuf[ 9 ], 13 );
		FF( ref lResult, lResult1, ref lResult2, lResult3, lResult4, m_vnBuf[ 10 ], 14 );
		FF( ref lResult4, lResult, ref lResult1, lResult2, lResult3, m_vnBuf[ 11 ], 15 );
		FF( ref lResult3, lResult4, ref lResult, lResult1, lResult2, m_vnBuf[ 12 ], 6 );
		FF( ref lResult2, lResult3, ref lResult4, lResult, lResult1, m_vnBuf[ 13 ], 7 );
		FF( ref lResult1, lResult2, ref lResult3, lResult4, lResult, m_vnBuf[ 14 ], 9 );
		FF( ref lResult, lResult1, ref lResult2, lResult3, lResult4, m_vnBuf[ 15 ], 8 );

		// Second round of the left line. Sixteen steps is one more than three full cycles of five,
		// so this round resumes the variable rotation exactly where the first round stopped. It
		// reads the block words in a permuted order.
		GG( ref lResult4, lResult, ref lResult1, lResult2, lResult3, m_vnBuf[ 7 ], 7 );
		GG( ref lResult3, lResult4, ref lResult, lResult1, lResult2, m_vnBuf[ 4 ], 6 );
		GG( ref lResult2, lResult3, ref lResult4, lResult, lResult1, m_vnBuf[ 13 ], 8 );
		GG( ref lResult1, lResult2, ref lResult3, lResult4, lResult, m_vnBuf[ 1 ], 13 );
		GG( ref lResult, lResult1, ref lResult2, lResult3, lResult4, m_vnBuf[ 10 ], 11 );
		GG( ref lResult4, lResult, ref lResult1, lResult2, lResult3, m_vnBuf[ 6 ], 9 );
		GG( ref lResult3, lResult4, ref lResult, lResult1, lResult2, m_vnBuf[ 15 ], 7 );
		GG( ref lResult2, lResult3, ref lResult4, lResult, lResult1, m_vnBuf[ 3 ], 15 );
		GG( ref lResult1, lResult2, ref lResult3, lResult4, lResult, m_vnBuf[ 12 ], 7 );
		GG( ref lResult, lResult1, ref lResult2, lResult3, lResult4, m_vnBuf[ 0 ], 12 );
		GG( ref lResult4, lResult, ref lResult1, lResult2, lResult3, m_vnBuf[ 9 ], 15 );
		GG( ref lResult3, lResult4, ref lResult, lResult1, lResult2, m_vnBuf[ 5 ], 9 );
		GG( ref lResult2, lResult3, ref lResult4, lResult, lResult1, m_vnBuf[ 2 ], 11 );
		GG( ref lResult1, lResult2, ref lResult3, lResult4, lResult, m_vnBuf[ 14 ], 7 );
		GG( ref lResult, lResult1, ref lResult2, lResult3, lResult4, m_vnBuf[ 11 ], 13 );
		GG( ref lResult4, lResult, ref lResult1, lResult2, lResult3, m_vnBuf[ 8 ], 12 );

		// Third round of the left line, using H and its constant with another word order and shift
		// set.
		HH( ref lResult3, lResult4, ref lResult, lResult1, lResult2, m_vnBuf[ 3 ], 11 );
		HH( ref lResult2, lResult3, ref lResult4, lResult, lResult1, m_vnBuf[ 10 ], 13 );
		HH( ref lResult1, lResult2, ref lResult3, lResult4, lResult, m_vnBuf[ 14 ], 6 );
		HH( ref lResult, lResult1, ref lResult2, lResult3, lResult4, m_vnBuf[ 4 ], 7 );
		HH( ref lResult4, lResult, ref lResult1, lResult2, lResult3, m_vnBuf[ 9 ], 14 );
		HH( ref lResult3, lResult4, ref lResult, lResult1, lResult2, m_vnBuf[ 15 ], 9 );
		HH( ref lResult2, lResult3, ref lResult4, lResult, lResult1, m_vnBuf[ 8 ], 13 );
		HH( ref lResult1, lResult2, ref lResult3, lResult4, lResult, m_vnBuf[ 1 ], 15 );
		HH( ref lResult, lResult1, ref lResult2, lResult3, lResult4, m_vnBuf[ 2 ], 14 );
		HH( ref lResult4, lResult, ref lResult1, lResult2, lResult3, m_vnBuf[ 7 ], 8 );
		HH( ref lResult3, lResult4, ref lResult, lResult1, lResult2, m_vnBuf[ 0 ], 13 );
		HH( ref lResult2, lResult3, ref lResult4, lResult, lResult1, m_vnBuf[ 6 ], 6 );
		HH( ref lResult1, lResult2, ref lResult3, lResult4, lResult, m_vnBuf[ 13 ], 5 );
		HH( ref lResult, lResult1, ref lResult2, lResult3, lResult4, m_vnBuf[ 11 ], 12 );
		HH( ref lResult4, lResult, ref lResult1, lResult2, lResult3, m_vnBuf[ 5 ], 7 );
		HH( ref lResult3, lResult4, ref lResult, lResult1, lResult2, m_vnBuf[ 12 ], 5 );

		// Fourth round, using I, which selects between its first two inputs according to the bits
		// of the third.
		II( ref lResult2, lResult3, ref lResult4, lResult, lResult1, m_vnBuf[ 1 ], 11 );
		II( ref lResult1, lResult2, ref lResult3, lResult4, lResult, m_vnBuf[ 9 ], 12 );
		II( ref lResult, lResult1, ref lResult2, lResult3, lResult4, m_vnBuf[ 11 ], 14 );
		II( ref lResult4, lResult, ref lResult1, lResult2, lResult3, m_vnBuf[ 10 ], 15 );
		II( ref lResult3, lResult4, ref lResult, lResult1, lResult2, m_vnBuf[ 0 ], 14 );
		II( ref lResult2, lResult3, ref lResult4, lResult, lResult1, m_vnBuf[ 8 ], 15 );
		II( ref lResult1, lResult2, ref lResult3, lResult4, lResult, m_vnBuf[ 12 ], 9 );
		II( ref lResult, lResult1, ref lResult2, lResult3, lResult4, m_vnBuf[ 4 ], 8 );
		II( ref lResult4, lResult, ref lResult1, lResult2, lResult3, m_vnBuf[ 13 ], 9 );
		II( ref lResult3, lResult4, ref lResult, lResult1, lResult2, m_vnBuf[ 3 ], 14 );
		II( ref lResult2, lResult3, ref lResult4, lResult, lResult1, m_vnBuf[ 7 ], 5 );
		II( ref lResult1, lResult2, ref lResult3, lResult4, lResult, m_vnBuf[ 15 ], 6 );
		II( ref lResult, lResult1, ref lResult2, lResult3, lResult4, m_vnBuf[ 14 ], 8 );
		II( ref lResult4, lResult, ref lResult1, lResult2, lResult3, m_vnBuf[ 5 ], 6 );
		II( ref lResult3, lResult4, ref lResult, lResult1, lResult2, m_vnBuf[ 6 ], 5 );
		II( ref lResult2, lResult3, ref lResult4, lResult, lResult1, m_vnBuf[ 2 ], 12 );

		// Fifth and last round of the left line. After this, lResult to lResult4 hold the left
		// result.
		JJ( ref lResult1, lResult2, ref lResult3, lResult4, lResult, m_vnBuf[ 4 ], 9 );
		JJ( ref lResult, lResult1, ref lResult2, lResult3, lResult4, m_vnBuf[ 0 ], 15 );
		JJ( ref lResult4, lResult, ref lResult1, lResult2, lResult3, m_vnBuf[ 5 ], 5 );
		JJ( ref lResult3, lResult4, ref lResult, lResult1, lResult2, m_vnBuf[ 9 ], 11 );
		JJ( ref lResult2, lResult3, ref lResult4, lResult, lResult1, m_vnBuf[ 7 ], 6 );
		JJ( ref lResult1, lResult2, ref lResult3, lResult4, lResult, m_vnBuf[ 12 ], 8 );
		JJ( ref lResult, lResult1, ref lResult2, lResult3, lResult4, m_vnBuf[ 2 ], 13 );
		JJ( ref lResult4, lResult, ref lResult1, lResult2, lResult3, m_vnBuf[ 10 ], 12 );
		JJ( ref lResult3, lResult4, ref lResult, lResult1, lResult2, m_vnBuf[ 14 ], 5 );
		JJ( ref lResult2, lResult3, ref lResult4, lResult, lResult1, m_vnBuf[ 1 ], 12 );
		JJ( ref lResult1, lResult2, ref lResult3, lResult4, lResult, m_vnBuf[ 3 ], 13 );
		JJ( ref lResult, lResult1, ref lResult2, lResult3, lResult4, m_vnBuf[ 8 ], 14 );
		JJ( ref lResult4, lResult, ref lResult1, lResult2, lResult3, m_vnBuf[ 11 ], 11 );
		JJ( ref lResult3, lResult4, ref lResult, lResult1, lResult2, m_vnBuf[ 6 ], 8 );
		JJ( ref lResult2, lResult3, ref lResult4, lResult, lResult1, m_vnBuf[ 15 ], 5 );
		JJ( ref lResult1, lResult2, ref lResult3, lResult4, lResult, m_vnBuf[ 13 ], 6 );

		// The right line runs the five functions in reverse order (J, I, H, G, F), with its own
		// constants, word order and shifts, on lResult5 to lResult9 only.
		JJJ( ref lResult5, lResult6, ref lResult7, lResult8, lResult9, m_vnBuf[ 5 ], 8 );
		JJJ( ref lResult9, lResult5, ref lResult6, lResult7, lResult8, m_vnBuf[ 14 ], 9 );
		JJJ( ref lResult8, lResult9, ref lResult5, lResult6, lResult7, m_vnBuf[ 7 ], 9 );
		JJJ( ref lResult7, lResult8, ref lResult9, lResult5, lResult6, m_vnBuf[ 0 ], 11 );
		JJJ( ref lResult6, lResult7, ref lResult8, lResult9, lResult5, m_vnBuf[ 9 ], 13 );
		JJJ( ref lResult5, lResult6, ref lResult7, lResult8, lResult9, m_vnBuf[ 2 ], 15 );
		JJJ( ref lResult9, lResult5, ref lResult6, lResult7, lResult8, m_vnBuf[ 11 ], 15 );
		JJJ( ref lResult8, lResult9, ref lResult5, lResult6, lResult7, m_vnBuf[ 4 ], 5 );
		JJJ( ref lResult7, lResult8, ref lResult9, lResult5, lResult6, m_vnBuf[ 13 ], 7 );
		JJJ( ref lResult6, lResult7, ref lResult8, lResult9, lResult5, m_vnBuf[ 6 ], 7 );
		JJJ( ref lResult5, lResult6, ref lResult7, lResult8, lResult9, m_vnBuf[ 15 ], 8 );
		JJJ( ref lResult9, lResult5, ref lResult6, lResult7, lResult8, m_vnBuf[ 8 ], 11 );
		JJJ( ref lResult8, lResult9, ref lResult5, lResult6, lResult7, m_vnBuf[ 1 ], 14 );
		JJJ( ref lResult7, lResult8, ref lResult9, lResult5, lResult6, m_vnBuf[ 10 ], 14 );
		JJJ( ref lResult6, lResult7, ref lResult8, lResult9, lResult5, m_vnBuf[ 3 ], 12 );
		JJJ( ref lResult5, lResult6, ref lResult7, lResult8, lResult9, m_vnBuf[ 12 ], 6 );

		III( ref lResult9, lResult5, ref lResult6, lResult7, lResult8, m_vnBuf[ 6 ], 9 );
		III( ref lResult8, lResult9, ref lResult5, lResult6, lResult7, m_vnBuf[ 11 ], 13 );
		III( ref lResult7, lResult8, ref lResult9, lResult5, lResult6, m_vnBuf[ 3 ], 15 );
		III( ref lResult6, lResult7, ref lResult8, lResult9, lResult5, m_vnBuf[ 7 ], 7 );
		III( ref lResult5, lResult6, ref lResult7, lResult8, lResult9, m_vnBuf[ 0 ], 12 );
		III( ref lResult9, lResult5, ref lResult6, lResult7, lResult8, m_vnBuf[ 13 ], 8 );
		III( ref lResult8, lResult9, ref lResult5, lResult6, lResult7, m_vnBuf[ 5 ], 9 );
		III( ref lResult7, lResult8, ref lResult9, lResult5, lResult6, m_vnBuf[ 10 ], 11 );
		III( ref lResult6, lResult7, ref lResult8, lResult9, lResult5, m_vnBuf[ 14 ], 7 );
		III( ref lResult5, lResult6, ref lResult7, lResult8, lResult9, m_vnBuf[ 15 ], 7 );
		III( ref lResult9, lResult5, ref lResult6, lResult7, lResult8, m_vnBuf[ 8 ], 12 );
		III( ref lResult8, lResult9, ref lResult5, lResult6, lResult7, m_vnBuf[ 12 ], 7 );
		III( ref lResult7, lResult8, ref lResult9, lResult5, lResult6, m_vnBuf[ 4 ], 6 );
		III( ref lResult6, lResult7, ref lResult8, lResult9, lResult5, m_vnBuf[ 9 ], 15 );
		III( ref lResult5, lResult6, ref lResult7, lResult8, lResult9, m_vnBuf[ 1 ], 13 );
		III( ref lResult9, lResult5, ref lResult6, lResult7, lResult8, m_vnBuf[ 2 ], 11 );

		// Third round of the right line, using H.
		HHH( ref lResult8, lResult9, ref lResult5, lResult6, lResult7, m_vnBuf[ 15 ], 9 );
		HHH( ref lResult7, lResult8, ref lResult9, lResult5, lResult6, m_vnBuf[ 5 ], 7 );
		HHH( ref lResult6, lResult7, ref lResult8, lResult9, lResult5, m_vnBuf[ 1 ], 15 );
		HHH( ref lResult5, lResult6, ref lResult7, lResult8, lResult9, m_vnBuf[ 3 ], 11 );
		HHH( ref lResult9, lResult5, ref lResult6, lResult7, lResult8, m_vnBuf[ 7 ], 8 );
		HHH( ref lResult8, lResult9, ref lResult5, lResult6, lResult7, m_vnBuf[ 14 ], 6 );
		HHH( ref lResult7, lResult8, ref lResult9, lResult5, lResult6, m_vnBuf[ 6 ], 6 );
		HHH( ref lResult6, lResult7, ref lResult8, lResult9, lResult5, m_vnBuf[ 9 ], 14 );
		HHH( ref lResult5, lResult6, ref lResult7, lResult8, lResult9, m_vnBuf[ 11 ], 12 );
		HHH( ref lResult9, lResult5, ref lResult6, lResult7, lResult8, m_vnBuf[ 8 ], 13 );
		HHH( ref lResult8, lResult9, ref lResult5, lResult6, lResult7, m_vnBuf[ 12 ], 5 );
		HHH( ref lResult7, lResult8, ref lResult9, lResult5, lResult6, m_vnBuf[ 2 ], 14 );
		HHH( ref lResult6, lResult7, ref lResult8, lResult9, lResult5, m_vnBuf[ 10 ], 13 );
		HHH( ref lResult5, lResult6, ref lResult7, lResult8, lResult9, m_vnBuf[ 0 ], 13 );
		HHH( ref lResult9, lResult5, ref lResult6, lResult7, lResult8, m_vnBuf[ 4 ], 7 );
		HHH( ref lResult8, lResult9, ref lResult5, lResult6, lResult7, m_vnBuf[ 13 ], 5 );

		// Fourth round of the right line, using G.
		GGG( ref lResult7, lResult8, ref lResult9, lResult5, lResult6, m_vnBuf[ 8 ], 15 );
		GGG( ref lResult6, lResult7, ref lResult8, lResult9, lResult5, m_vnBuf[ 6 ], 5 );
		GGG( ref lResult5, lResult6, ref lResult7, lResult8, lResult9, m_vnBuf[ 4 ], 8 );
		GGG( ref lResult9, lResult5, ref lResult6, lResult7, lResult8, m_vnBuf[ 1 ], 11 );
		GGG( ref lResult8, lResult9, ref lResult5, lResult6, lResult7, m_vnBuf[ 3 ], 14 );
		GGG( ref lResult7, lResult8, ref lResult9, lResult5, lResult6, m_vnBuf[ 11 ], 14 );
		GGG( ref lResult6, lResult7, ref lResult8, lResult9, lResult5, m_vnBuf[ 15 ], 6 );
		GGG( ref lResult5, lResult6, ref lResult7, lResult8, lResult9, m_vnBuf[ 0 ], 14 );
		GGG( ref lResult9, lResult5, ref lResult6, lResult7, lResult8, m_vnBuf[ 5 ], 6 );
		GGG( ref lResult8, lResult9, ref lResult5, lResult6, lResult7, m_vnBuf[ 12 ], 9 );
		GGG( ref lResult7, lResult8, ref lResult9, lResult5, lResult6, m_vnBuf[ 2 ], 12 );
		GGG( ref lResult6, lResult7, ref lResult8, lResult9, lResult5, m_vnBuf[ 13 ], 9 );
		GGG( ref lResult5, lResult6, ref lResult7, lResult8, lResult9, m_vnBuf[ 9 ], 12 );
		GGG( ref lResult9, lResult5, ref lResult6, lResult7, lResult8, m_vnBuf[ 7 ], 5 );
		GGG( ref lResult8, lResult9, ref lResult5, lResult6, lResult7, m_vnBuf[ 10 ], 15 );
		GGG( ref lResult7, lResult8, ref lResult9, lResult5, lResult6, m_vnBuf[ 14 ], 8 );

		// Final right-line round, using F with no constant, the same as the left line's first
		// round.
		FFF( ref lResult6, lResult7, ref lResult8, lResult9, lResult5, m_vnBuf[ 12 ], 8 );
		FFF( ref lResult5, lResult6, ref lResult7, lResult8, lResult9, m_vnBuf[ 15 ], 5 );
		FFF( ref lResult9, lResult5, ref lResult6, lResult7, lResult8, m_vnBuf[ 10 ], 12 );
		FFF( ref lResult8, lResult9, ref lResult5, lResult6, lResult7, m_vnBuf[ 4 ], 9 );
		FFF( ref lResult7, lResult8, ref lResult9, lResult5, lResult6, m_vnBuf[ 1 ], 12 );
		FFF( ref lResult6, lResult7, ref lResult8, lResult9, lResult5, m_vnBuf[ 5 ], 5 );
		FFF( ref lResult5, lResult6, ref lResult7, lResult8, lResult9, m_vnBuf[ 8 ], 14 );
		FFF( ref lResult9, lResult5, ref lResult6, lResult7, lResult8, m_vnBuf[ 7 ], 6 );
		FFF( ref lResult8, lResult9, ref lResult5, lResult6, lResult7, m_vnBuf[ 6 ], 8 );
		FFF( ref lResult7, lResult8, ref lResult9, lResult5, lResult6, m_vnBuf[ 2 ], 13 );
		FFF( ref lResult6, lResult7, ref lResult8, lResult9, lResult5, m_vnBuf[ 13 ], 6 );
		FFF( ref lResult5, lResult6, ref lResult7, lResult8, lResult9, m_vnBuf[ 14 ], 5 );
		FFF( ref lResult9, lResult5, ref lResult6, lResult7, lResult8, m_vnBuf[ 0 ], 15 );
		FFF( ref lResult8, lResult9, ref lResult5, lResult6, lResult7, m_vnBuf[ 3 ], 13 );
		FFF( ref lResult7, lResult8, ref lResult9, lResult5, lResult6, m_vnBuf[ 9 ], 11 );
		FFF( ref lResult6, lResult7, ref lResult8, lResult9, lResult5, m_vnBuf[ 11 ], 11 );

		// Combines both lines crosswise into new chaining words, each one mixing the old chaining
		// word next in line with one left and one right variable. The new m_nMD0 is built in
		// lResult8 first because m_nMD1 is overwritten on the next line. m_nMD0 must still hold
		// its old value when m_nMD4 is computed, so it is assigned last.
		lResult8 = lResult8 + lResult2 + m_nMD1;
		m_nMD1 = m_nMD2 + lResult3 + lResult9;
		m_nMD2 = m_nMD3 + lResult4 + lResult5;
		m_nMD3 = m_nMD4 + lResult + lResult6;
		m_nMD4 = m_nMD0 + lResult1 + lResult7;
		m_nMD0 = lResult8;
	}

	// <summary>
	// Rotate an int to the left.
	// </summary>
	static uint ROL( uint x, int n )
	{
		// Rotates left by n bits. In this class n ranges from 5 to 15 in the step calls, and is 10
		// for the rotation of c, so neither shift amount reaches 32.
		return ( x << n ) | ( x >> ( 32 - n ) );
	}

	// <summary>
	// Nonlinear function x ^ y ^ z.
	// </summary>
	static uint F( uint x, uint y, uint z )
	{
		return ( x ^ y ^ z );
	}

	// <summary>
	// Nonlinear function (x & y) | (~x & z).
	// </summary>
	static uint G( uint x, uint y, uint z )
	{
		// Bitwise select: each result bit comes from y where x has a 1 bit, and from z where x has
		// a 0 bit.
		return ( x & y ) | ( ~x & z );
	}

	// <summary>
	// Nonlinear function (x | ~y) ^ z.
	// </summary>
	static uint H( uint x, uint y, uint z )
	{
		return ( x | ~y ) ^ z;
	}

	// <summary>
	// Nonlinear function (x & z) | (y & ~z).
	// </summary>
	static uint I( uint x, uint y, uint z )
	{
		// Bitwise select steered by z: each result bit comes from x where z has a 1 bit, and from
		// y elsewhere.
		return ( x & z ) | ( y & ~z );
	}

	// <summary>
	// Nonlinear function x ^ (y | ~z).
	// </summary>
	static uint J( uint x, uint y, uint z )
	{
		return ( x ^ ( y | ~z ) );
	}

	// <summary>
	// One step using F without an added constant.
	// </summary>
	static void FF( ref uint a, uint b, ref uint c, uint d, uint e, uint x, int s )
	{
		// All additions on uint wrap modulo 2^32 in C#'s default unchecked context. The wrapping
		// is part of the arithmetic, not an error.
		a += F( b, c, d ) + x;

		a = ROL( a, s ) + e;
		// The rotation of c is applied after a is finished, so the function call above sees c
		// before it is rotated.
		c = ROL( c, 10 );
	}

	// <summary>
	// One step using G.
	// </summary>
	static void GG( ref uint a, uint b, ref uint c, uint d, uint e, uint x, int s )
	{
		// Identical to FF except for the nonlinear function and the added round constant. The same
		// pattern holds for every step helper below.
		a += G( b, c, d ) + x + 0x5A827999U;

		a = ROL( a, s ) + e;
		c = ROL( c, 10 );
	}

	// <summary>
	// One step using H.
	// </summary>
	static void HH( ref uint a, uint b, ref uint c, uint d, uint e, uint x, int s )
	{
		a += H( b, c, d ) + x + 0x6ED9EBA1U;

		a = ROL( a, s ) + e;
		c = ROL( c, 10 );
	}

	// <summary>
	// One step using I.
	// </summary>
	static void II( ref uint a, uint b, ref uint c, uint d, uint e, uint x, int s )
	{
		a += I( b, c, d ) + x + 0x8F1BBCDCU;

		a = ROL( a, s ) + e;
		c = ROL( c, 10 );
	}

	// <summary>
	// One step using J.
	// </summary>
	static void JJ( ref uint a, uint b, ref uint c, uint d, uint e, uint x, int s )
	{
		a += J( b, c, d ) + x + 0xA953FD4EU;

		a = ROL( a, s ) + e;
		c = ROL( c, 10 );
	}

	// <summary>
	// One parallel step using F without an added constant.
	// </summary>
	static void FFF( ref uint a, uint b, ref uint c, uint d, uint e, uint x, int s )
	{
		// Same arithmetic as FF. It is a separate method so the right line's steps stay distinct
		// from the left line's.
		a += F( b, c, d ) + x;

		a = ROL( a, s ) + e;
		c = ROL( c, 10 );
	}

	// <summary>
	// One parallel step using G.
	// </summary>
	static void GGG( ref uint a, uint b, ref uint c, uint d, uint e, uint x, int s )
	{
		a += G( b, c, d ) + x + 0x7A6D76E9U;

		a = ROL( a, s ) + e;
		c = ROL( c, 10 );
	}

	// <summary>
	// One parallel step using H.
	// </summary>
	static void HHH( ref uint a, uint b, ref uint c, uint d, uint e, uint x, int s )
	{
		a += H( b, c, d ) + x + 0x6D703EF3U;

		a = ROL( a, s ) + e;
		c = ROL( c, 10 );
	}

	// <summary>
	// One parallel step using I.
	// </summary>
	static void III( ref uint a, uint b, ref uint c, uint d, uint e, uint x, int s )
	{
		a += I( b, c, d ) + x + 0x5C4DD124U;

		a = ROL( a, s ) + e;
		c = ROL( c, 10 );
	}

	// <summary>
	// One parallel step using J.
	// </summary>
	static void JJJ( ref uint a, uint b, ref uint c, uint d, uint e, uint x, int s )
	{
		a += J( b, c, d ) + x + 0x50A28BE6U;

		a = ROL( a, s ) + e;
		c = ROL( c, 10 );
	}

	/// <summary>
	/// Result length in bytes: five 32-bit chaining words.
	/// </summary>
	private const int DIGESTSIZE = 20;
	private const int BLOCKSIZE = 64;

	uint m_nMD0;
	uint m_nMD1;
	uint m_nMD2;
	uint m_nMD3;
	uint m_nMD4;
	/// <summary>
	/// One 64-byte block viewed as sixteen little-endian words. The compression step indexes it
	/// directly.
	/// </summary>
	uint[] m_vnBuf = new uint[ 16 ];
	/// <summary>
	/// Number of bytes currently in m_vnBuf, from 0 to 63 between calls.
	/// </summary>
	int m_nBufGauge;
	/// <summary>
	/// Total bytes hashed so far. HashFinal widens it to long before converting to bits.
	/// </summary>
	int m_nTotalBytes;
};


// <summary>
// Wraps a file in the cloud.
// </summary>
public class CloudFile
{
	/// <summary>
	/// Plain data holder with public fields and no validation. Callers fill in and read the values
	/// directly.
	/// </summary>
	public string FileName;
	public int FileSize;
	public DateTime Modified;
	public string RevisionID;
};


// <summary>
// Arguments for event handler for asynchronous call to FindAllFilesAsync().
// </summary>
public class CloudFindAllFilesAsyncCompletedEventArgs : AsyncCompletedEventArgs
{
	private CloudFile[] m_vFiles;

	// <summary>
	// Populate with args from AsyncCompletedEventHandler.
	// </summary>
	internal CloudFindAllFilesAsyncCompletedEventArgs( CloudFile[] vFiles, AsyncCompletedEventArgs aArgs )
		: base( aArgs.Error, aArgs.Cancelled, aArgs.UserState )
	{
		// The base constructor has already copied Error, Cancelled and UserState from aArgs. Only
		// the file list remains to store.
		m_vFiles = vFiles;
	}

	// <summary>
	// Populate with new instance.
	// </summary>
	internal CloudFindAllFilesAsyncCompletedEventArgs( CloudFile[] vFiles )
		: base( null, false, null )
	{
		// Represents a successful, uncancelled completion with no user state.
		m_vFiles = vFiles;
	}

	public CloudFile[] Files
	{
		// Returns the stored array itself, so changes made by a handler are visible to any other
		// handler that reads it.
		get { return m_vFiles; }
	}
};


// <summary>
// Arguments for event handler for asynchronous call to PushFileAsync().
// </summary>
public class CloudPushFileAsyncCompletedEventArgs : AsyncCompletedEventArgs
{
	private CloudFile m_aCloudFile;

	// <summary>
	// Populate with args from AsyncCompletedEventHandler.
	// </summary>
	internal CloudPushFileAsyncCompletedEventArgs( CloudFile aCloudFile, AsyncCompletedEventArgs aArgs )
		: base( aArgs.Error, aArgs.Cancelled, aArgs.UserState )
	{
		// Error, Cancelled and UserState were taken from aArgs by the base constructor.
		m_aCloudFile = aCloudFile;
	}

	// <summary>
	// Populate with new instance.
	// </summary>
	internal CloudPushFileAsyncCompletedEventArgs( CloudFile aCloudFile )
		: base( null, false, null )
	{
		// Used when there is no completion to copy from: no error, not cancelled, no user state.
		m_aCloudFile = aCloudFile;
	}

	public CloudFile CloudFile
	{
		// Returns the stored reference, which may be null if the caller passed null.
		get { return m_aCloudFile; }
	}
};




// <summary>
// Minimal JSON parser.
// </summary>
public class JsonParser
{
	// <summary>
	// Construct a JSON parser.
	// </summary>
	public JsonParser( string sJson )
	{
		// The parser reads the string front to back with a single offset that is never reset. One
		// instance therefore parses one document once.
		m_sJson = sJson;
	}

	// <summary>
	// Parse the JSON string.
	// </summary>
	public JsonValue Parse()
	{
		// Defaults that apply to a literal null.
		JsonType nType = JsonType.Null;
		object aValue = null;

		SkipWhitespace();

		// At the end of input Peek yields '\0', which falls through to the default branch and ends
		// in an exception.
		switch ( Peek )
		{
			case '{':
				nType = JsonType.Object;
				aValue = ParseObject();
				break;

			case '[':
				nType = JsonType.Array;
				aValue = ParseArray();
				break;

			case '"':
				nType = JsonType.String;
				aValue = ParseString();
				break;

			// Only a minus sign or a digit starts a number. A leading '+' or '.' goes to the
			// keyword branch and is rejected.
			case '-': case '0': case '1': case '2': case '3': case '4': case '5': case '6': case '7': case '8': case '9':
				nType = JsonType.Number;
				aValue = ParseNumber();
				break;

			default:
				// boolean or null
				switch ( ParseToken( "abcdefghijklmnopqrstuvwxyz" ) )
				{
					// ParseToken reads only a run of lowercase letters, so "True" produces an
					// empty token and throws. "trueX" reads "true" and leaves "X" for the caller
					// to reject.
					case "true":
						nType = JsonType.Boolean;
						aValue = true;
						break;

					case "false":
						nType = JsonType.Boolean;
						aValue = false;
						break;

					case "null":
						nType = JsonType.Null;
						aValue = null;
						break;

					default:
						// Any other token, including the empty token from empty or whitespace-only
						// input, throws an ApplicationException with no message.
						throw new ApplicationException();
				}
				break;
		}

		// The value's boxed type follows nType: a dictionary, a JsonValue array, a string, a
		// double, a bool, or null.
		return new JsonValue( nType, aValue );
	}

	// <summary>
	// Parse a JSON object.
	// </summary>
	internal IDictionary<string, JsonValue> ParseObject()
	{
		IDictionary<string, JsonValue> oMembers = new Dictionary<string, JsonValue>();

		SkipWhitespace();

		// Consumes the opening brace. Parse has only peeked at it.
		char chCurrent = GetChar();
		if ( chCurrent != '{' )
			throw new ApplicationException();

		while ( true )
		{
			SkipWhitespace();

			// Handles an empty object such as "{}" or "{ }".
			if ( Peek == '}' )
			{
				GetChar();
				break;
			}

			// Keys must be quoted strings. ParseString throws if the next non-space character is
			// not a quote.
			string sKey = ParseString();

			SkipWhitespace();

			chCurrent = GetChar();
			if ( chCurrent != ':' )
				throw new ApplicationException();

			// Recurses into Parse for the member value. Nesting depth is bounded only by the call
			// stack.
			JsonValue oValue = Parse();

			// Dictionary.Add throws an ArgumentException on a repeated key, so duplicate member
			// names fail the whole parse.
			oMembers.Add( sKey, oValue );

			SkipWhitespace();

			// After each member, only a closing brace or a comma may follow.
			chCurrent = GetChar();
			if ( chCurrent == '}' )
				break;
			if ( chCurrent != ',' )
				throw new ApplicationException();
		}

		return oMembers;
	}

	// <summary>
	// Parse a JSON array.
	// </summary>
	internal JsonValue[] ParseArray()
	{
		List<JsonValue> lstArray = new List<JsonValue>();

		SkipWhitespace();

		// Consumes the opening bracket, which Parse has only peeked at.
		char chCurrent = GetChar();
		if ( chCurrent != '[' )
			throw new ApplicationException();

		while ( true )
		{
			SkipWhitespace();

			// Handles an empty array such as "[]".
			if ( Peek == ']' )
			{
				GetChar();
				break;
			}

			// Each element is a full recursive Parse, so elements may be any JSON type.
			JsonValue oValue = Parse();

			lstArray.Add( oValue );

			SkipWhitespace();

			// After each element, only a closing bracket or a comma may follow.
			chCurrent = GetChar();
			if ( chCurrent == ']' )
				break;
			if ( chCurrent != ',' )
				throw new ApplicationException();
		}

		// Converts to a fixed-length array. The int indexer on JsonValue can replace elements but
		// never add them.
		return lstArray.ToArray();
	}

	// <summary>
	// Parse a JSON string.
	// </summary>
	internal string ParseString()
	{
		StringBuilder stbValue = new StringBuilder();

		SkipWhitespace();

		// Leading whitespace is skipped first, so ParseString also serves object keys.
		char chCurrent = GetChar();
		if ( chCurrent != '"' )
			throw new ApplicationException();

		while ( true )
		{
			// GetChar throws at the end of input, so an unterminated string fails here.
			chCurrent = GetChar();

			if ( chCurrent == '"' )
				break;
			else if ( chCurrent == '\\' )
			{
				chCurrent = GetChar();

				switch ( chCurrent )
				{
					// These escapes stand for the character itself, which is appended unchanged.
					case '"':
					case '\\':
					case '/':
						break;

					case 'b':
						chCurrent = '\b';
						break;

					case 'f':
						chCurrent = '\f';
						break;

					case 'n':
						chCurrent = '\n';
						break;

					case 'r':
						chCurrent = '\r';
						break;

					case 't':
						chCurrent = '\t';
						break;

					case 'u':
						chCurrent = (char)int.Parse( GetString( 4 ), System.Globalization.NumberStyles.HexNumber );
						break;
				}
			}

			// Appends either the literal character or the translated escape.
			stbValue.Append( chCurrent );
		}

		return stbValue.ToString();
	}

	// <summary>
	// Parse a JSON number.
	// </summary>
	internal double ParseNumber()
	{
		// Collects the longest run of number characters and leaves validation to double.Parse. For
		// example, "-1.5e3" gives -1500. A run such as "1-2" passes the collector but makes
		// double.Parse throw a FormatException. InvariantCulture keeps '.' as the decimal point
		// regardless of the machine's locale.
		return double.Parse( ParseToken( "+-.0123456789eE" ), System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint | System.Globalization.NumberStyles.AllowExponent, System.Globalization.CultureInfo.InvariantCulture );
	}

	// <summary>
	// Parse a JSON token.
	// </summary>
	internal string ParseToken( string sTokenChars )
	{
		StringBuilder stbValue = new StringBuilder();

		SkipWhitespace();

		while ( true )
		{
			// Stops at the first character outside sTokenChars. At the end of input Peek returns
			// '\0', which is in neither set used here, so the loop ends without reading past the
			// string.
			if ( sTokenChars.IndexOf( Peek ) < 0 )
				break;

			stbValue.Append( GetChar() );
		}

		return stbValue.ToString();
	}

	// <summary>
	// True if we're at the end of the JSON string.
	// </summary>
	public bool EndOfInput
	{
		get { return m_nOffset >= m_sJson.Length; }
	}

	// <summary>
	// Skip non-significant characters.
	// </summary>
	public void SkipWhitespace()
	{
		// Advances past every character that .NET counts as whitespace, which is broader than
		// JSON's four whitespace characters.
		while ( m_nOffset < m_sJson.Length && char.IsWhiteSpace( m_sJson, m_nOffset ) )
			m_nOffset++;
	}

	// <summary>
	// Get the current character.
	// </summary>
	public char GetChar()
	{
		// Running out of input mid-token is reported as an ApplicationException, not as an index
		// error.
		if ( m_nOffset >= m_sJson.Length )
			throw new ApplicationException();

		return m_sJson[ m_nOffset++ ];
	}

	// <summary>
	// Return several contiguous characters.
	// </summary>
	public string GetString( int nLength )
	{
		// Checks the whole span before taking it, so a short read leaves the offset unchanged.
		if ( m_nOffset + nLength > m_sJson.Length )
			throw new ApplicationException();

		string sValue = m_sJson.Substring( m_nOffset, nLength );
		m_nOffset += nLength;

		return sValue;
	}

	// <summary>
	// Return the current character without advancing the parsing offset.
	// </summary>
	public char Peek
	{
		// '\0' serves as the end-of-input sentinel for every caller that peeks.
		get { return m_nOffset >= m_sJson.Length ? '\0' : m_sJson[ m_nOffset ]; }
	}

	string m_sJson;
	int m_nOffset = 0;
};


// <summary>
// Contains a parsed JSON value.
// </summary>
public class JsonValue
{
	// <summary>
	// Construct a new value.
	// </summary>
	public JsonValue( JsonType nType, object aValue )
	{
		// The value is not checked against the type. The typed accessors cast according to nType,
		// so a mismatched pair makes them throw an InvalidCastException.
		m_nType = nType;
		m_aValue = aValue;
	}

	// <summary>
	// Construct a new empty value.
	// </summary>
	public JsonValue( JsonType nType )
	{
		m_nType = nType;

		// JsonType.Null has no case, so its value stays null. A new Number holds NaN and a new
		// Boolean holds false.
		switch ( nType )
		{
			case JsonType.Object:
				m_aValue = new Dictionary<string, JsonValue>();
				break;
			case JsonType.Array:
				m_aValue = new JsonValue[ 0 ];
				break;
			case JsonType.String:
				m_aValue = string.Empty;
				break;
			case JsonType.Number:
				m_aValue = double.NaN;
				break;
			case JsonType.Boolean:
				m_aValue = false;
				break;
		}
	}

	// <summary>
	// Get JSON type of this value.
	// </summary>
	public JsonType Type
	{
		get { return m_nType; }
	}

	// <summary>
	// Get raw value boxed in an object appropriate to the JSON type.
	// </summary>
	public object Value
	{
		get { return m_aValue; }
	}

	// <summary>
	// Get JSON member value by name.
	// </summary>
	/// <returns>null if value has a different type or does not have a member by the specified name.</returns>
	public JsonValue this[ string sName ]
	{
		get
		{
			// Stays null when this value is not an object or has no such member. Callers must
			// null-check before chaining lookups.
			JsonValue oValue = null;

			IDictionary<string, JsonValue> oMembers = ValueAsObject;
			if ( oMembers != null )
				oMembers.TryGetValue( sName, out oValue );

			return oValue;
		}
		set
		{
			// Adds the member or replaces an existing one. On a non-object value the assignment is
			// silently ignored.
			IDictionary<string, JsonValue> oMembers = ValueAsObject;
			if ( oMembers != null )
				oMembers[ sName ] = value;
		}
	}

	// <summary>
	// Get JSON array element by index.
	// </summary>
	/// <returns>null if value has a different type or is an array but does not contain an element at the given index.</returns>
	public JsonValue this[ int nIndex ]
	{
		get
		{
			JsonValue oElement = null;

			JsonValue[] vElements = ValueAsArray;
			// Indices outside 0 to Length - 1, including negative ones, give null instead of
			// throwing.
			if ( vElements != null && nIndex >= 0 && nIndex < vElements.Length )
				oElement = vElements[ nIndex ];

			return oElement;
		}
		set
		{
			JsonValue[] vElements = ValueAsArray;
			// Writes only within the existing bounds. Assigning past the end is ignored, because
			// the array cannot grow.
			if ( vElements != null && nIndex >= 0 && nIndex < vElements.Length )
				vElements[ nIndex ] = value;
		}
	}

	// <summary>
	// Get JSON object for this value.
	// </summary>
	public IDictionary<string, JsonValue> ValueAsObject
	{
		// Returns the live dictionary, not a copy, so edits through it change this value.
		get { return m_nType == JsonType.Object ? (IDictionary<string, JsonValue>)m_aValue : null; }
	}

	// <summary>
	// Get JSON array for this value.
	// </summary>
	public JsonValue[] ValueAsArray
	{
		get { return m_nType == JsonType.Array ? (JsonValue[])m_aValue : null; }
	}

	// <summary>
	// Get JSON string for this value.
	// </summary>
	public string ValueAsString
	{
		// Works for every type by calling ToString on the stored value. A Number gives its
		// culture-dependent text, and Null gives an empty string.
		get { return m_aValue != null ? m_aValue.ToString() : string.Empty; }
	}

	// <summary>
	// Get JSON number for this value.
	// </summary>
	public double ValueAsNumber
	{
		// Non-number values give NaN, not an exception.
		get { return m_nType == JsonType.Number ? (double)m_aValue : double.NaN; }
	}

	// <summary>
	// Get JSON boolean for this value.
	// </summary>
	public bool ValueAsBoolean
	{
		// Non-boolean values read as false, indistinguishable from a stored false.
		get { return m_nType == JsonType.Boolean && (bool)m_aValue; }
	}

	// <summary>
	// Parse a JSON string and return the resulting tree.
	// </summary>
	public static JsonValue Parse( string sJson )
	{
		// A fresh parser per call, since a JsonParser cannot be rewound.
		JsonParser oParser = new JsonParser( sJson );

		JsonValue oValue = oParser.Parse();

		oParser.SkipWhitespace();

		return oValue;
	}

	// <summary>
	// Convert this object and all descendents to a human-readable JSON string.
	// </summary>
	public override string ToString()
	{
		StringBuilder stbValue = new StringBuilder();
		string sValue = null;

		switch ( m_nType )
		{
			case JsonType.Null:
				sValue = "null";
				break;

			case JsonType.Object:
				IDictionary<string, JsonValue> oMembers = ValueAsObject;
				bool bMemberSeen = false;
				// Writes with spaces inside the braces: one member gives { "a": 1 } and an empty
				// object gives {  }.
				stbValue.Append( "{ " );
				foreach ( KeyValuePair<string, JsonValue> oMember in oMembers )
				{
					if ( bMemberSeen )
						stbValue.Append( ", " );

					stbValue.Append( "\"" );
					stbValue.Append( _Escape( oMember.Key ) );
					stbValue.Append( "\": " );
					// Recursion renders nested objects and arrays the same way.
					stbValue.Append( oMember.Value.ToString() );

					bMemberSeen = true;
				}
				stbValue.Append( " }" );
				sValue = stbValue.ToString();
				break;

			case JsonType.Array:
				JsonValue[] vElements = ValueAsArray;
				// Elements are separated by ", " and wrapped as [ 1, 2 ].
				stbValue.Append( "[ " );
				for ( int nIndex = 0; nIndex < vElements.Length; nIndex++ )
				{
					if ( nIndex > 0 )
						stbValue.Append( ", " );

					stbValue.Append( vElements[ nIndex ].ToString() );
				}
				stbValue.Append( " ]" );
				sValue = stbValue.ToString();
				break;

			case JsonType.String:
				sValue = "\"" + _Escape( ValueAsString ) + "\"";
				break;

			case JsonType.Number:
				// InvariantCulture keeps '.' as the decimal separator, matching what ParseNumber
				// accepts.
				sValue = ValueAsNumber.ToString( System.Globalization.CultureInfo.InvariantCulture );
				break;

			case JsonType.Boolean:
				sValue = ValueAsBoolean ? "true" : "false";
				break;
		}

		return sValue;
	}

	// <summary>
	// Escape the characters of a JSON string that the parser reads back from escape sequences.
	// </summary>
	private static string _Escape( string sValue )
	{
		// Backslashes are doubled first. Otherwise the backslashes added for quotes and control
		// characters would be doubled again. For example, a"b becomes a\"b, while other control
		// characters pass through unescaped.
		return sValue.Replace( "\\", "\\\\" ).Replace( "\"", "\\\"" ).Replace( "\n", "\\n" ).Replace( "\r", "\\r" ).Replace( "\t", "\\t" );
	}

	private JsonType m_nType;
	private object m_aValue;
}

}
