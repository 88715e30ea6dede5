#!/usr/bin/env python3
"""Builds bible.db, the public-domain King James text in the schema the Bible services read.

Run beside this file on a machine with Debian's bible-kjv package:  python3 make-bible-db.py
"""
import os, re, sqlite3, subprocess

IDS = ("GEN EXO LEV NUM DEU JOS JDG RUT 1SA 2SA 1KI 2KI 1CH 2CH EZR NEH EST JOB PSA PRO ECC SNG ISA JER "
       "LAM EZK DAN HOS JOL AMO OBA JON MIC NAM HAB ZEP HAG ZEC MAL MAT MRK LUK JHN ACT ROM 1CO 2CO GAL "
       "EPH PHP COL 1TH 2TH 1TI 2TI TIT PHM HEB JAS 1PE 2PE 1JN 2JN 3JN JUD REV").split()
NAMES = ["Genesis", "Exodus", "Leviticus", "Numbers", "Deuteronomy", "Joshua", "Judges", "Ruth", "1 Samuel",
         "2 Samuel", "1 Kings", "2 Kings", "1 Chronicles", "2 Chronicles", "Ezra", "Nehemiah", "Esther", "Job",
         "Psalms", "Proverbs", "Ecclesiastes", "Song of Solomon", "Isaiah", "Jeremiah", "Lamentations", "Ezekiel",
         "Daniel", "Hosea", "Joel", "Amos", "Obadiah", "Jonah", "Micah", "Nahum", "Habakkuk", "Zephaniah",
         "Haggai", "Zechariah", "Malachi", "Matthew", "Mark", "Luke", "John", "Acts", "Romans", "1 Corinthians",
         "2 Corinthians", "Galatians", "Ephesians", "Philippians", "Colossians", "1 Thessalonians",
         "2 Thessalonians", "1 Timothy", "2 Timothy", "Titus", "Philemon", "Hebrews", "James", "1 Peter",
         "2 Peter", "1 John", "2 John", "3 John", "Jude", "Revelation"]

text = subprocess.run(["bible", "-f", "Gen1:1-Rev22:21"], capture_output=True, text=True, check=True,
                      env={**os.environ, "COLUMNS": "100000"}).stdout
path = os.path.join(os.path.dirname(os.path.abspath(__file__)), "bible.db")
if os.path.exists(path):
    os.remove(path)
db = sqlite3.connect(path)
db.executescript("""
CREATE TABLE Versions (id TEXT PRIMARY KEY, name TEXT, abbreviation TEXT, language TEXT);
CREATE TABLE Verses (version_id TEXT NOT NULL, book_id TEXT NOT NULL, chapter INTEGER NOT NULL,
                     verse INTEGER NOT NULL, reference TEXT, text TEXT,
                     PRIMARY KEY (version_id, book_id, chapter, verse));
""")
db.execute("INSERT INTO Versions VALUES ('eng_kjv', 'King James Version', 'KJV', 'English')")
book, index = None, -1
for line in text.splitlines():
    m = re.match(r"^(\S+?)(\d+):(\d+) (.*)$", line)
    if m.group(1) != book:
        book, index = m.group(1), index + 1
    chapter, verse = int(m.group(2)), int(m.group(3))
    db.execute("INSERT INTO Verses VALUES ('eng_kjv', ?, ?, ?, ?, ?)",
               (IDS[index], chapter, verse, f"{NAMES[index]} {chapter}:{verse}", m.group(4).strip()))
assert index == 65
db.commit()
db.execute("VACUUM")
db.close()
