/*
 * Holds display data for one photo and writes a JPEG thumbnail whose longer side equals the
 * requested size, encoding to memory before writing the thumbnail path, which overwrites any
 * existing file.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace PhotoLibrary
{
	internal class PhotoListItem
	{
		public string Name;
		public string ThumbUrl;
		public string Url;
		public string Alt;
		public string Created;
		public bool DisplayThumbnail = true;

		public void GenerateThumbnail(string strImagePath, string strThumbPath, int iThumbSize)
		{
			// Create the thumbnail
			Image objThumb;
			int thumbWidth=0, thumbHeight=0;

			Image objFullImage = Image.FromFile(strImagePath);
			// Square images take the else branch, giving equal sides.
			if (objFullImage.Width > objFullImage.Height)
			{
				thumbWidth = iThumbSize;
				// Integer division truncates: 1600x1200 at size 160 gives 160x120, while 1000x333
				// gives 160x53.
				thumbHeight = (objFullImage.Height * iThumbSize) / objFullImage.Width;
			}
			else
			{
				thumbHeight = iThumbSize;
				thumbWidth = (objFullImage.Width * iThumbSize) / objFullImage.Height;
			}

			objThumb = objFullImage.GetThumbnailImage(thumbWidth, thumbHeight,
				new Image.GetThumbnailImageAbort(ThumbnailCallback), IntPtr.Zero);

			// Save the file
			MemoryStream ms = new MemoryStream();
			objThumb.Save(ms, ImageFormat.Jpeg);
			objThumb.Dispose();
			objFullImage.Dispose();

			Byte[] imagebytes = new Byte[ms.Length];
			// Rewind first, since Save leaves the position at the stream's end.
			ms.Position=0;
			ms.Read(imagebytes, 0, (int) ms.Length);
		
			SaveThumbnail(strThumbPath, imagebytes);
		}

		// Required, but not used
		private bool ThumbnailCallback()
		{
			// Returning false lets thumbnail generation proceed.
			return false; 
		}

		private void SaveThumbnail(string strPath, Byte[] Buffer)
		{
			// Write the file to disk
			FileStream newFile = new FileStream(strPath, FileMode.Create); 
			newFile.Write(Buffer, 0, Buffer.Length); 
			newFile.Close(); 
		}
	}
}
