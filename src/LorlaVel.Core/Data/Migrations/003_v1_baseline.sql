ALTER TABLE history_items ADD COLUMN source_executable TEXT;
ALTER TABLE usage_events ADD COLUMN last_seen_utc_ms INTEGER NOT NULL DEFAULT 0;
ALTER TABLE usage_events ADD COLUMN signal INTEGER NOT NULL DEFAULT 1;
UPDATE usage_events SET last_seen_utc_ms=used_utc_ms;
CREATE INDEX usage_item_seen ON usage_events(history_item_id, last_seen_utc_ms);
CREATE TABLE ignored_suggestions(content_hash BLOB PRIMARY KEY);
PRAGMA user_version=3;
