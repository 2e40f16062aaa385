ALTER TABLE history_items ADD COLUMN custom_name TEXT;
ALTER TABLE history_items ADD COLUMN ocr_text TEXT;
ALTER TABLE history_items ADD COLUMN ocr_content_hash BLOB;
PRAGMA user_version=4;
