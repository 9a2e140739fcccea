using System;
using System.Data;

namespace Holo.Managers {
	/// <summary>
	/// Camera / photo subsystem.
	/// Photos are stored as furniture items (catalogue template name_cct = 'photo')
	/// and the pixel data lives in items_photos (one row per photo, joined on photo_id = furniture.id).
	/// If the database lacks the camera schema, the feature stays disabled.
	/// </summary>
	public static class cameraManager {
		internal const string	photoSprite			= "photo";
		internal const string	cameraSprite		= "camera";
		internal const int		filmPerPurchase		= 5;
		internal const int		filmWithCamera		= 2;
		/// <summary>
		/// 512 * 1024 = 524288 bytes.
		/// </summary>
		internal const int		maxPhotoBytes		= 512 * 1024;
		internal const int		maxPhotoTextLength	= 255;

		private const string	photoDateFormat		= "dd/MM/yy HH:mm";
		private static readonly DateTime unixEpoch	= new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

		private static volatile bool	_Enabled;
		private static volatile int		_photoTemplateID;

		internal static bool Enabled {
			get { return _Enabled; }
		}

		public static void Init() {
			// Cleared first so a failed re-run of Init leaves the feature off.
			_Enabled = false;

			bool hasFilmColumn, hasPhotoTable;
			int photoTemplateID;
			using (Ion.Storage.DatabaseClient dbClient = Eucalypt.dbManager.GetClient()) {
				hasFilmColumn = dbClient.getInt("SELECT COUNT(*) FROM information_schema.COLUMNS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'users' AND COLUMN_NAME = 'film'") > 0;
				hasPhotoTable = dbClient.getInt("SELECT COUNT(*) FROM information_schema.TABLES WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'items_photos'") > 0;
				dbClient.AddParamWithValue("sprite", photoSprite);
				photoTemplateID = dbClient.getInt("SELECT tid FROM catalogue_items WHERE name_cct = @sprite LIMIT 1");
			}

			string missing = "";
			if (!hasFilmColumn) missing += " users.film";
			if (!hasPhotoTable) missing += " items_photos";
			if (photoTemplateID <= 0) missing += " catalogue_items(photo)";
			else if (catalogueManager.getTemplate(photoTemplateID).Sprite != photoSprite)		// the template must be present in the item cache
				missing += " catalogue_items(photo) in the item cache (catalogue_id_page must be -1)";

			if (missing != "") {
				Out.WriteError("Camera disabled, the database is missing:" + missing + ". Run the camera block at the end of fendevik.txt.");
				return;
			}

			// The template id is written before the volatile _Enabled flag, so a thread that sees
			// Enabled true also sees the id.
			_photoTemplateID = photoTemplateID;
			_Enabled = true;
			Out.WriteLine("Camera enabled (photo template " + photoTemplateID + ").", Out.logFlags.ImportantAction);
		}

		/// <summary>
		/// Sprites treated as film.
		/// </summary>
		internal static bool isFilm(string Sprite) {
			return Sprite == "photo_film" || Sprite == "film";
		}

		/// <summary>
		/// users.film, or 0 if the feature is off / the row is gone.
		/// </summary>
		internal static int getFilm(int userID) {
			if (!_Enabled) return 0;
			using (Ion.Storage.DatabaseClient dbClient = Eucalypt.dbManager.GetClient()) {
				dbClient.AddParamWithValue("userid", userID);
				int film = dbClient.getInt("SELECT film FROM users WHERE id = @userid LIMIT 1");
				// A negative stored count is reported as 0.
				return film < 0 ? 0 : film;
			}
		}

		/// <summary>
		/// Adds film to a user, returns whether the user row was updated.
		/// </summary>
		internal static bool addFilm(int userID, int Amount) {
			if (!_Enabled || Amount <= 0) return false;
			using (Ion.Storage.DatabaseClient dbClient = Eucalypt.dbManager.GetClient()) {
				dbClient.AddParamWithValue("userid", userID);
				dbClient.AddParamWithValue("amount", Amount);
				// False when no row matched, e.g. an unknown user id.
				return dbClient.runQueryCount("UPDATE users SET film = film + @amount WHERE id = @userid LIMIT 1") == 1;
			}
		}

		/// <summary>
		/// Takes one film and creates a photo item holding Image and Text, returns the new item id, 0 on failure.
		/// The film is given back if creating the photo fails.
		/// </summary>
		internal static int savePhoto(int userID, byte[] Image, int Checksum, string Text) {
			// Bad images are rejected here, before any film is taken.
			if (!_Enabled || Image == null || Image.Length == 0 || Image.Length > maxPhotoBytes) return 0;

			string variable = DateTime.Now.ToString(photoDateFormat, System.Globalization.CultureInfo.InvariantCulture);
			// Char 13 separates the date from the note; the date always comes first, and without a
			// note the var holds only the date.
			if (!string.IsNullOrEmpty(Text)) variable += Convert.ToChar(13) + Text;

			using (Ion.Storage.DatabaseClient dbClient = Eucalypt.dbManager.GetClient()) {
				dbClient.AddParamWithValue("userid", userID);

				// guarded update: the film count must never go below zero
				if (dbClient.runQueryCount("UPDATE users SET film = film - 1 WHERE id = @userid AND film > 0 LIMIT 1") != 1) return 0;

				// The film is taken before any insert, so every failure below must refund it; a
				// user without film never gets a furniture row.
				dbClient.AddParamWithValue("tid", _photoTemplateID);
				dbClient.AddParamWithValue("var", variable);
				int photoID = dbClient.insertAndGetID("INSERT INTO furniture (tid,ownerid,roomid,x,y,z,h,var) VALUES (@tid,@userid,'0','0','0','0','0',@var)");
				if (photoID <= 0) {
					// No furniture row was created, so giving the film back is the only undo
					// needed.
					dbClient.runQuery("UPDATE users SET film = film + 1 WHERE id = @userid LIMIT 1");
					return 0;
				}

				dbClient.AddParamWithValue("photoid", photoID);
				dbClient.AddParamWithValue("time", unixTime());
				dbClient.AddParamWithValue("data", Image);
				dbClient.AddParamWithValue("checksum", Checksum);
				if (dbClient.runQueryCount("INSERT INTO items_photos (photo_id,photo_user_id,`timestamp`,photo_data,photo_checksum) VALUES (@photoid,@userid,@time,@data,@checksum)") != 1) {
					// Undo in reverse order: drop the furniture row so no photo item exists
					// without pixel data, then refund the film.
					dbClient.runQuery("DELETE FROM furniture WHERE id = @photoid LIMIT 1");
					dbClient.runQuery("UPDATE users SET film = film + 1 WHERE id = @userid LIMIT 1");
					return 0;
				}

				return photoID;
			}
		}

		internal static bool getPhoto(int photoID, out byte[] Image, out int Time, out int Checksum) {
			Image = null;
			Time = 0;
			Checksum = 0;
			if (!_Enabled || photoID <= 0) return false;

			DataRow row;
			using (Ion.Storage.DatabaseClient dbClient = Eucalypt.dbManager.GetClient()) {
				dbClient.AddParamWithValue("photoid", photoID);
				row = dbClient.getRow("SELECT photo_data,`timestamp`,photo_checksum FROM items_photos WHERE photo_id = @photoid LIMIT 1");
			}

			if (!row.Table.Columns.Contains("photo_data")) return false;		// no row found

			Image = row["photo_data"] as byte[];
			if (Image == null || Image.Length == 0) return false;

			Time = Convert.ToInt32(row["timestamp"]);
			Checksum = Convert.ToInt32(row["photo_checksum"]);
			return true;
		}

		/// <summary>
		/// Only the pixel row is removed; the furniture row is left as it is.
		/// </summary>
		internal static void deletePhoto(int photoID) {
			if (!_Enabled) return;
			using (Ion.Storage.DatabaseClient dbClient = Eucalypt.dbManager.GetClient()) {
				dbClient.AddParamWithValue("photoid", photoID);
				dbClient.runQuery("DELETE FROM items_photos WHERE photo_id = @photoid LIMIT 1");
			}
		}

		/// <summary>
		/// Formats a unix timestamp as the local photo date.
		/// </summary>
		internal static string formatPhotoDate(int Time) {
			return unixEpoch.AddSeconds(Time).ToLocalTime().ToString(photoDateFormat, System.Globalization.CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Photo note: control characters replaced by spaces, trimmed, capped, swearwords filtered.
		/// </summary>
		internal static string cleanPhotoText(string Text) {
			if (string.IsNullOrEmpty(Text)) return "";

			char[] chars = Text.ToCharArray();
			for (int i = 0; i < chars.Length; i++) {
				// This also replaces char 13, so a note cannot add another separator to the
				// date/note var that savePhoto builds.
				if (chars[i] < 32) chars[i] = ' ';
			}

			string text = new string(chars).Trim();
			// The cap applies after trimming, and the swearword filter runs after the cap, so the
			// result may end up shorter or longer than 255.
			if (text.Length > maxPhotoTextLength) text = text.Substring(0, maxPhotoTextLength);
			return stringManager.filterSwearwords(text);
		}

		private static int unixTime() {
			return (int)(DateTime.UtcNow - unixEpoch).TotalSeconds;
		}
	}
}
