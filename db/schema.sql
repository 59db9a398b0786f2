-- Schema app_user of database dbwork, as Form1 reads and writes it. Loaded afresh by
-- db/start.sh: everything in the schema is dropped and made again.
set client_min_messages = warning;
drop schema if exists app_user cascade;
create schema app_user;
set search_path = app_user;

-- The program's connection searches app_user alone, so crypt must live there.
create extension pgcrypto schema app_user;

create table authors (
    id serial primary key,
    name text not null
);

create table books (
    id serial primary key,
    title text not null,
    author_id integer references authors (id)
);

create table tags (
    id serial primary key,
    name text not null unique
);

-- Both key columns are supplied by the user, not generated.
create table book_tags (
    book_id integer not null references books (id),
    tag_id integer not null references tags (id),
    primary key (book_id, tag_id)
);

create table comments (
    id serial primary key,
    book_id integer not null references books (id),
    body text not null
);

create table users (
    id serial primary key,
    login text not null unique,
    password_hash text not null
);

create view v_book_catalog as
select b.id, b.title, a.name as author, string_agg(t.name, ', ' order by t.name) as tags
from books b
left join authors a on a.id = b.author_id
left join book_tags bt on bt.book_id = b.id
left join tags t on t.id = bt.tag_id
group by b.id, b.title, a.name;

-- The one database user that the README names.
insert into users (login, password_hash) values ('reader', crypt('reader', gen_salt('bf')));
